/*
 * A modal dialog that walks the user through setting up one input channel. It starts on a welcome
 * panel, moves to a learning screen and ends on a finish screen. Next and Back look at which
 * control is current, held in currentScreen, and switchScreen swaps which one is visible. The
 * learning screen controls its own inner steps: it raises Finish to move on and raises
 * SamplingStart and SamplingStop to block Next while it samples. Once the dialog closes, the
 * caller reads DialogResult, newChannelSettings and applyNewSettingsAndResume, and while it is
 * open it can forward live device variables through updateStatus.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    public class ChannelWizard : Form
    {
        #region Designer
        
        private System.ComponentModel.IContainer components;

        private Button nextButton;
        private Button backButton;
        private Button cancelButton;
        private Panel panel1;
        private Label welcomeLabel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChannelWizard));
            this.nextButton = new System.Windows.Forms.Button();
            this.backButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.welcomeLabel = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            label1.Location = new System.Drawing.Point(7, 238);
            label1.Margin = new System.Windows.Forms.Padding(3);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(490, 42);
            label1.TabIndex = 6;
            label1.Text = resources.GetString("label1.Text");
            // 
            // nextButton
            // 
            this.nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextButton.Location = new System.Drawing.Point(422, 333);
            this.nextButton.Margin = new System.Windows.Forms.Padding(8, 3, 8, 3);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(90, 23);
            this.nextButton.TabIndex = 40;
            this.nextButton.Text = "&Next > ";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
            // 
            // backButton
            // 
            this.backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.backButton.Location = new System.Drawing.Point(316, 333);
            this.backButton.Margin = new System.Windows.Forms.Padding(8, 3, 8, 3);
            this.backButton.Name = "backButton";
            this.backButton.Size = new System.Drawing.Size(90, 23);
            this.backButton.TabIndex = 30;
            this.backButton.Text = "< &Back ";
            this.backButton.UseVisualStyleBackColor = true;
            this.backButton.Visible = false;
            this.backButton.Click += new System.EventHandler(this.backButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cancelButton.Location = new System.Drawing.Point(17, 333);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(8, 3, 8, 3);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(90, 23);
            this.cancelButton.TabIndex = 20;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(label1);
            this.panel1.Controls.Add(this.welcomeLabel);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(500, 300);
            this.panel1.TabIndex = 41;
            // 
            // welcomeLabel
            // 
            this.welcomeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.welcomeLabel.Location = new System.Drawing.Point(3, 3);
            this.welcomeLabel.Margin = new System.Windows.Forms.Padding(3);
            this.welcomeLabel.Name = "welcomeLabel";
            this.welcomeLabel.Size = new System.Drawing.Size(494, 46);
            this.welcomeLabel.TabIndex = 0;
            this.welcomeLabel.Text = "This wizard...";
            // 
            // ChannelWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(529, 368);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.backButton);
            this.Controls.Add(this.nextButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ChannelWizard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Channel Setup Wizard";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        
        #endregion

        ScreenFinish screenFinish = new ScreenFinish();
        ScreenLearn screenLearn = new ScreenLearn();

        SmcChannelSettings initialChannelSettingsFromForm;
        Control currentScreen = null;
        SmcChannel channel;
        SmcInputMode inputMode;
        SmcMixingMode mixingMode;

        /// <summary>
        /// Passed through from the finish screen, so it is only meaningful after the user reaches
        /// that screen.
        /// </summary>
        public bool applyNewSettingsAndResume { get { return screenFinish.applyNewSettingsAndResume; } }

        public ChannelWizard(SmcChannel channel, SmcInputMode inputMode, SmcMixingMode mixingMode,
            SmcChannelSettings initialChannelSettingsFromForm)
        {
            this.inputMode = inputMode;
            this.mixingMode = mixingMode;

            this.channel = channel;
            this.initialChannelSettingsFromForm = initialChannelSettingsFromForm;

            screenLearn.SamplingStart += new EventHandler(screenLearn_SamplingStart);
            screenLearn.SamplingStop += new EventHandler(screenLearn_SamplingStop);

            screenLearn.Finish += new EventHandler(screenLearn_Finish);

            // Set before anything else so that any close other than Finish, including Cancel or
            // the window's close box, reports Cancel.
            this.DialogResult = DialogResult.Cancel;

            InitializeComponent();
            
            // Both screens start hidden at the panel's position. Only switchScreen makes one
            // visible.
            addScreen(screenLearn);
            addScreen(screenFinish);

            // Draw the region to separate the content from the buttons
            GroupBox separator = new GroupBox();
            // The group box is pushed off the top and sides so that only its bottom border shows,
            // as a line above the buttons. With nextButton.Top at 333, the height is 36 + 333 - 10
            // = 359, so the border sits at -36 + 359 = 323, which is 10 pixels above the buttons.
            separator.Location = new Point(-20, -36);
            separator.Size = new Size(Width + 40, 36 + nextButton.Top - 10);
            separator.TabStop = false;
            Controls.Add(separator);

            // The welcome text depends on how the channel is used in the current modes. The
            // default case matches any other use, even though it appears before the Speed cases.
            switch (SmcChannelUtil.use(channel, inputMode, mixingMode, initialChannelSettingsFromForm.alternateUse))
            {
                case SmcChannelUse.KillSwitch:
                    welcomeLabel.Text = "This wizard will help you quickly set up "+SmcChannelUtil.name(channel)+
                        " as a kill switch.  When the kill switch is activated, the motor"+
                        " will not be driven.";
                    break;

                case SmcChannelUse.LimitSwitchForward:
                    welcomeLabel.Text = "This wizard will help you quickly set up "+SmcChannelUtil.name(channel) + 
                        " as a forward limit switch.  When the limit switch is activated, the motor"+
                        " will not be driven forward.";
                    break;

                case SmcChannelUse.LimitSwitchReverse:
                    welcomeLabel.Text = "This wizard will help you quickly set up "+SmcChannelUtil.name(channel) + 
                        " as a reverse limit switch.  When the limit switch is activated, the motor"+
                        " will not be driven in reverse.";
                    break;

                default:
                    welcomeLabel.Text = "This wizard will help you quickly set the scaling parameters"+
                        " for "+SmcChannelUtil.name(channel) + ".  This channel's scaled value will be"+
                        " displayed in the Status tab and can be read with serial commands.";
                    break;

                case SmcChannelUse.Speed1:
                case SmcChannelUse.Speed2:
                    welcomeLabel.Text = "This wizard will help you quickly set the scaling parameters"+
                        " for "+SmcChannelUtil.name(channel) + ".  This channel's scaled value will"+
                        " be used to control the motor speed.";
                    break;
            }

            switchScreen(panel1);
               
        }

        private void addScreen(Control screen)
        {
            screen.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            screen.Location = new Point(12, 12);
            screen.Visible = false;
            Controls.Add(screen);
        }

        private void switchScreen(Control newScreen)
        {
            // The new screen is shown before the old one is hidden. Switching to panel1 leaves the
            // Next caption as it was.
            newScreen.Visible = true;
            if (currentScreen != null)
                currentScreen.Visible = false;
            currentScreen = newScreen;

            if(currentScreen == screenFinish)
            {
                nextButton.Text = "&Finish";
                return;
            }

            if(currentScreen == screenLearn)
            {
                nextButton.Text = "&Next >";
                return;
            }
        }

        /// <summary>
        /// Read from the learning screen. The caller should use it only when DialogResult is OK.
        /// </summary>
        public SmcChannelSettings newChannelSettings { get { return screenLearn.mainChannelNewSettings; } }

        void closeWizard()
        {
            Close();
        }

        #region Event handlers

        private void nextButton_Click(object sender, EventArgs e)
        {
            if (currentScreen == panel1)
            {
                // setup runs again each time the user leaves the welcome panel, so the learning
                // screen starts fresh with no secondary channel.
                screenLearn.setup(channel, SmcChannel.None, inputMode, mixingMode, initialChannelSettingsFromForm, null);
                switchScreen(screenLearn);
                backButton.Visible = true;
            }
            else if (currentScreen == screenLearn)
            {
                // The learning screen advances its own inner steps and raises Finish when it is
                // done, which switches to screenFinish.
                screenLearn.handleNext();
            }
            else if (currentScreen == screenFinish)
            {
                DialogResult = DialogResult.OK;
                closeWizard();
            }
            else
            {
                MainWindow.displayException("Unexpected error: unable to determine the current screen.");
                closeWizard();
            }
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            if (currentScreen == panel1) return;

            if (currentScreen == screenLearn)
            {
                // handleBack returns true only when the learning screen is already at its first
                // step, so only then does Back return to the welcome panel.
                if (screenLearn.handleBack())
                {
                    switchScreen(panel1);
                    backButton.Visible = false;
                }
            }
            else if (currentScreen == screenFinish)
            {
                switchScreen(screenLearn);
            }
            else
            {
                MainWindow.displayException("Unexpected error: unable to determine the current screen.");
            }
        }

        private void screenLearn_Finish(object sender, EventArgs e)
        {
            switchScreen(screenFinish);
        }

        private void screenLearn_SamplingStart(object sender, EventArgs e)
        {
            // Next is disabled while sampling so the user can't advance in the middle of a sample.
            nextButton.Enabled = false;
        }

        private void screenLearn_SamplingStop(object sender, EventArgs e)
        {
            nextButton.Enabled = true;
            // Focus goes back to Next so the user can continue right away.
            nextButton.Focus();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            closeWizard();
        }
        #endregion


        /// <summary>
        /// Called by the owner with fresh device variables while the wizard is open. Only the
        /// learning screen uses them.
        /// </summary>
        internal void updateStatus(SmcVariables variables)
        {
            screenLearn.updateStatus(variables);
        }
    }
}
