using System.Windows.Forms;
namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    partial class ChannelStatusControl
    {
		private System.ComponentModel.IContainer components;
        private Label nameLabel;
        private Label statusLabel;
        private Label rawValueBox;
        private Label scaledValueBox;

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
            nameLabel = new Label();
            statusLabel = new Label();
            rawValueBox = new Label();
            scaledValueBox = new Label();
            SuspendLayout();

            // nameLabel
            nameLabel.AutoSize = true;
            nameLabel.Location = new System.Drawing.Point(0, 3);
            nameLabel.Name = "nameLabel";
            nameLabel.Size = new System.Drawing.Size(49, 13);
            nameLabel.TabIndex = 0;
            nameLabel.Text = "Analog 1";

            // statusLabel
            statusLabel.AutoSize = true;
            statusLabel.BackColor = System.Drawing.Color.Transparent;
            statusLabel.Location = new System.Drawing.Point(212, 3);
            statusLabel.Margin = new System.Windows.Forms.Padding(15, 0, 15, 0);
            statusLabel.Name = "statusLabel";
            statusLabel.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            statusLabel.Size = new System.Drawing.Size(42, 13);
            statusLabel.TabIndex = 3;
            statusLabel.Text = "Valid";
            statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // rawValueBox
            rawValueBox.Location = new System.Drawing.Point(60, 3);
            rawValueBox.Margin = new System.Windows.Forms.Padding(15, 0, 15, 0);
            rawValueBox.Name = "rawValueBox";
            rawValueBox.Padding = new System.Windows.Forms.Padding(0, 0, 1, 0);
            rawValueBox.Size = new System.Drawing.Size(60, 13);
            rawValueBox.TabIndex = 1;
            rawValueBox.Text = "0000";
            rawValueBox.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            // scaledValueBox
            scaledValueBox.Location = new System.Drawing.Point(129, 3);
            scaledValueBox.Margin = new System.Windows.Forms.Padding(15, 0, 15, 0);
            scaledValueBox.Name = "scaledValueBox";
            scaledValueBox.Padding = new System.Windows.Forms.Padding(0, 0, 1, 0);
            scaledValueBox.Size = new System.Drawing.Size(60, 13);
            scaledValueBox.TabIndex = 2;
            scaledValueBox.Text = "0000";
            scaledValueBox.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            // ChannelStatusControl
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(scaledValueBox);
            Controls.Add(rawValueBox);
            Controls.Add(statusLabel);
            Controls.Add(nameLabel);
            Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            Name = "ChannelStatusControl";
            Size = new System.Drawing.Size(353, 20);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
