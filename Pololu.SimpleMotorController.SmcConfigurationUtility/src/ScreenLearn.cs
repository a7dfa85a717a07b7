/*
 * Runs a three-step learning of one input channel's scaling: full forward, then full reverse, then
 * neutral. For each position the user clicks Next, handleNext raises SamplingStart, and each later
 * updateStatus call adds one reading until twenty are averaged. setup must be called first to
 * choose the channel and reset the step. After the third average, computeSettings puts the new
 * scaling into mainChannelNewSettings, then SamplingStop and Finish are raised. handleBack cancels
 * a running sample or steps back, and a reading with no signal stops sampling with an error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    /// <summary>
    /// Asks for the channel's full forward, full reverse and neutral positions in turn, samples
    /// the live reading at each, and computes the channel's scaling from them.
    /// </summary>
    public class ScreenLearn : UserControl
    {
        /// <summary>
        /// Readings averaged per position. Each updateStatus call contributes one reading, so a
        /// step lasts twenty calls.
        /// </summary>
        const int samplesNeeded = 20;
        static readonly string[] positions = { "full forward (maximum)", "full reverse (minimum)", "neutral (center)" };

        private Label instructionLabel;
        private Label valueLabel;

        SmcChannel channel;
        SmcChannelSettings settings;
        /// <summary>
        /// Averaged readings, indexed like positions: 0 forward, 1 reverse, 2 neutral.
        /// </summary>
        ushort[] readings = new ushort[3];
        /// <summary>
        /// step indexes positions and readings. count and sum accumulate the current sample, and
        /// handleNext resets both before each one.
        /// </summary>
        int step;
        bool sampling;
        int count;
        long sum;

        public event EventHandler SamplingStart;
        public event EventHandler SamplingStop;
        public event EventHandler Finish;

        public SmcChannelSettings mainChannelNewSettings { get; private set; }

        public ScreenLearn()
        {
            // instructionLabel
            instructionLabel = new Label();
            instructionLabel.Location = new Point(3, 3);
            instructionLabel.Size = new Size(494, 60);

            // valueLabel
            valueLabel = new Label();
            valueLabel.AutoSize = true;
            valueLabel.Location = new Point(3, 75);

            // ScreenLearn
            Controls.Add(instructionLabel);
            Controls.Add(valueLabel);
            Size = new Size(500, 300);
        }

        public void setup(SmcChannel channel, SmcChannel secondChannel, SmcInputMode inputMode, SmcMixingMode mixingMode,
            SmcChannelSettings settings, SmcChannelSettings secondSettings)
        {
            this.channel = channel;
            this.settings = settings;
            // Starts over at the forward position with sampling off. Old readings are overwritten
            // as each step completes.
            step = 0;
            sampling = false;
            showStep();
        }

        void showStep()
        {
            instructionLabel.Text = sampling ? "Sampling... hold the input still." :
                "Step " + (step + 1) + " of 3: move the input connected to " + SmcChannelUtil.name(channel) +
                " to " + positions[step] + " and click Next.";
        }

        public void handleNext()
        {
            // A second Next while sampling is ignored, so a running average is never restarted
            // halfway.
            if (sampling) return;
            sampling = true;
            count = 0;
            sum = 0;
            showStep();
            if (SamplingStart != null) SamplingStart(this, EventArgs.Empty);
        }

        public bool handleBack()
        {
            // A running sample is dropped before going back. Its partial sum is discarded, since
            // handleNext resets it.
            if (sampling) stopSampling();
            // At the first step there is no earlier step, which true reports. false means the
            // screen now shows the previous step.
            if (step == 0) return true;
            step--;
            showStep();
            return false;
        }

        void stopSampling()
        {
            sampling = false;
            showStep();
            if (SamplingStop != null) SamplingStop(this, EventArgs.Empty);
        }

        /// <summary>
        /// Samples the unlimited raw value: unlike rawValue it is not cut off by the channel's
        /// present error limits, which the new scaling may widen.
        /// </summary>
        public void updateStatus(SmcVariables variables)
        {
            // With no channel chosen there is nothing to read, and getChannel would throw for
            // None.
            if (channel == SmcChannel.None) return;
            ushort value = SmcChannelUtil.getChannel(variables, channel).unlimitedRawValue;
            // 65535 marks a missing signal, both for this label and for the check below.
            valueLabel.Text = "Reading: " + (value == 65535 ? "N/A (disconnected)" : value.ToString());
            if (!sampling) return;
            // A missing signal ends sampling rather than averaging 65535 into the result.
            if (value == 65535)
            {
                stopSampling();
                MainWindow.displayException(SmcChannelUtil.name(channel) + " has no signal.  Connect the input and try again.");
                return;
            }
            sum += value;
            if (++count < samplesNeeded) return;
            // Integer division truncates. Readings of 1000 and 1001, ten of each, give a sum of
            // 20010 and an average of 1000.
            readings[step] = (ushort)(sum / count);
            // The step advances only after the first two positions. After the third it stays at 2.
            bool last = step == 2;
            if (last) computeSettings();
            else step++;
            // stopSampling refreshes the label after step has changed, so the label already shows
            // the next position. Finish is raised last, once sampling is off and
            // mainChannelNewSettings is set.
            stopSampling();
            if (last && Finish != null) Finish(this, EventArgs.Empty);
        }

        void computeSettings()
        {
            SmcChannelType type = SmcChannelUtil.type(channel);
            SmcChannelSettings d = SmcChannelSettings.defaults(type);
            SmcChannelSettings s = new SmcChannelSettings();
            // Alternate use and scaling degree carry over from the current settings. The values
            // below come from the readings and the type's defaults.
            s.alternateUse = settings.alternateUse;
            s.scalingDegree = settings.scalingDegree;
            // A forward reading below the reverse reading means the input runs backwards, so
            // invert is set. inputMin and inputMax take the smaller and larger end. Example:
            // forward 4000 and reverse 8000 give invert true, inputMin 4000 and inputMax 8000.
            s.invert = readings[0] < readings[1];
            s.inputMin = Math.Min(readings[0], readings[1]);
            s.inputMax = Math.Max(readings[0], readings[1]);
            // Half the default neutral band width, so the new band keeps that width around the
            // measured neutral. Example: band 100 and neutral 6000 give 5900 to 6100. Both ends
            // are clamped into inputMin..inputMax, so the ordering that fixChannel checks holds.
            int band = (d.inputNeutralMax - d.inputNeutralMin) / 2;
            s.inputNeutralMin = clamp(readings[2] - band, s.inputMin, s.inputMax);
            s.inputNeutralMax = clamp(readings[2] + band, s.inputMin, s.inputMax);
            // The default gap between errorMin and inputMin is applied on both sides. errorMin
            // stays between 0 and inputMin. errorMax stays between inputMax and 4095 for analog or
            // 65534 for RC, below the 65535 that marks no signal.
            int margin = d.inputMin - d.errorMin;
            s.errorMin = clamp(s.inputMin - margin, 0, s.inputMin);
            s.errorMax = clamp(s.inputMax + margin, s.inputMax, type == SmcChannelType.Analog ? 4095 : 65534);
            mainChannelNewSettings = s;
        }

        static ushort clamp(int value, int min, int max)
        {
            // Limits first, then casts. Every caller passes a min..max range inside the ushort
            // range, so the cast keeps the value.
            return (ushort)Math.Max(min, Math.Min(max, value));
        }
    }
}
