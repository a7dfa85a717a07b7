/*
 * Connects the window to one motor controller picked from a device list, keeps the form in step
 * with it, and moves settings between the form controls, the device and settings files. Two
 * background threads loop and use BeginInvoke to run OnDeviceChange and updateStatus on the UI
 * thread, waiting for each call to finish before sleeping. Both stop once the volatile
 * windowClosed flag is set. updateFormFromDeviceAndRegistry reads the device settings into
 * cachedParameters and the form. The status and error displays judge live readings against
 * cachedParameters, not against unapplied form edits. Item 0 of deviceList is always the "Not
 * connected" placeholder, so device i sits at item i + 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Pololu.UsbWrapper;
using Pololu.UsbBootloader;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// index counts devices from zero, leaving out the placeholder, so the item used is 1 +
        /// index. Any open device is disposed first, so at most one is held at a time.
        /// </summary>
        private void connectToDevice(int index)
        {
            if (device != null)
                disconnect();

            // Any failure in this block, including the version check, ends in the catch below. The
            // catch leaves device null and shows the error label.
            try
            {
                // Zeroes the error table so its counts start fresh with the new connection.
                resetErrorCountsButton_Click(null, null);

                device = new Smc((DeviceListItem)deviceList.Items[1 + index]);
                connectionErrorLabel.Visible = false;
                // A firmware major version above the highest one this program supports is rejected
                // with a thrown exception. The catch turns that into a disconnect and an error
                // message.
                if (device.getFirmwareVersionMajor() > AppInfo.maxSupportedFirmwareVersionMajor)
                {
                    string versionDescription = "Device firmware version is too high (";
                    versionDescription += device.getFirmwareVersionString();
                    versionDescription += ").  ";
                    throw new Exception(versionDescription + "Please upgrade your " + title +
                        " to the latest version available at www.Pololu.com.");
                }
            }
            catch (Exception ex)
            {
                // Disposes the half-opened device so the rest of the form sees device == null
                // again.
                disconnect();
                connectionErrorLabel.Text = "Error connecting to device.";
                connectionErrorLabel.Visible = true;
                displayException(ex, "Error connecting to device.");
                return;
            }
        }

        /// <summary>
        /// Runs on a background thread. About once a second it posts OnDeviceChange to the UI
        /// thread and waits for it to finish. Because of the wait, calls never queue up behind a
        /// busy UI thread.
        /// </summary>
        private void backgroundUpdateDeviceList()
        {
            while (true)
            {
                // windowClosed is set by MainWindow_FormClosed. Checking it before each
                // BeginInvoke makes the loop end once the form has closed.
                if (windowClosed)
                    return;
                IAsyncResult r = BeginInvoke(new InvokeDelegate(OnDeviceChange));
                // Blocks this thread until the UI thread has finished running OnDeviceChange.
                r.AsyncWaitHandle.WaitOne();

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Background status loop. It runs updateStatus on the UI thread and waits for it to
        /// finish, then sleeps 65 ms, or 25 ms while either wizard field is non-null. A wizard open
        /// in channelSettings_Learn therefore gets faster readings.
        /// </summary>
        private void backgroundUpdateStatus()
        {
            while (true)
            {
                if (windowClosed)
                    return;
                IAsyncResult r = BeginInvoke(new InvokeDelegate(updateStatus));
                r.AsyncWaitHandle.WaitOne();

                // update more often while a wizard is open
                int sleepTime = 65;
                if (motorWizardForm != null || channelWizardForm != null)
                {
                    sleepTime = 25;
                }

                Thread.Sleep(sleepTime);
            }
        }

        /// <summary>
        /// Reads the device variables once per tick and hands that one snapshot to every display,
        /// so all of them show the same moment. All exceptions are swallowed, so a failed read
        /// leaves the display as it was and polling goes on with the next tick.
        /// </summary>
        private void updateStatus()
        {
            try
            {
                // With no device, the motor buttons are disabled and the status fields are
                // cleared. This also keeps stopMotorButton_Click and resumeButton_Click from
                // running while device is null.
                if (device == null)
                {
                    resumeButton.Enabled = false;
                    stopMotorButton.Enabled = false;
                    status.Text = "";
                    motorStoppedLabel.Visible = false;
                }
                else
                {
                    SmcVariables variables = device.getSmcVariables();

                    // The motors wizard will update the status if the user is using it
                    if (motorWizardForm != null && !motorWizardForm.Disposing)
                    {
                        motorWizardForm.updateStatus(variables);
                    }

                    // The channels wizard will update the status if the user is using it
                    if (channelWizardForm != null && !channelWizardForm.Disposing)
                    {
                        channelWizardForm.updateStatus(variables);
                    }

                    // Gives each channel settings control the live raw reading of its own channel
                    // from the same snapshot.
                    foreach (ChannelSettingsControl c in channelSettingsControls)
                    {
                        c.unlimitedRawValue = SmcChannelUtil.getChannel(variables, c.channel).unlimitedRawValue;
                    }

                    targetSpeed.Text = speedToString(variables.targetSpeed);
                    speed.Text = speedToString(variables.speed);

                    // The status rows are passed cachedParameters, the settings last read from the
                    // device, so they scale readings by the settings in force rather than by edits
                    // not yet applied.
                    rc1Status.setStatus(variables, cachedParameters, standardUnitsInStatusTab);
                    rc2Status.setStatus(variables, cachedParameters, standardUnitsInStatusTab);
                    analog1Status.setStatus(variables, cachedParameters, standardUnitsInStatusTab);
                    analog2Status.setStatus(variables, cachedParameters, standardUnitsInStatusTab);

                    // These updates run in this order. updateErrorStatus reads
                    // resumeButton.Enabled, which updateButtonsAndSpeedBox has just set for this
                    // snapshot.
                    updateButtonsAndSpeedBox(variables);
                    updateMotorLimitStatus(variables);
                    updateConditions(variables);
                    updateErrorStatus(variables);
                    updateChannelPanel(variables);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Chooses the point to plot and whether it is bad, from the input mode the device is
        /// running. In serial mode the vertical axis shows targetSpeed and the horizontal one stays
        /// 0. In RC or analog mode the vertical axis is the first channel's scaled value. The
        /// horizontal axis is the second channel's scaled value only when mixing is on; otherwise
        /// it stays at 0 with no label.
        /// </summary>
        private void updateChannelPanel(SmcVariables variables)
        {
            int xValue = 0;
            bool bad = false;
            string xLabel = "";

            // Determine the values from the channels to send to the function that updates
            // the channel debugging panel.
            if (cachedParameters.inputMode == SmcInputMode.serial)
            {
                // In serial mode the point is only marked bad while a safe-start violation is
                // active.
                if (0 != (variables.errorStatus & SmcError.safeStartViolation))
                {
                    bad = true;
                }
                updateChannelPanel(variables.targetSpeed, 0, bad, "", "USB/SER");
            }
            else if (cachedParameters.inputMode == SmcInputMode.rcPwm)
            {
                // A raw reading of 65535 marks the channel bad, so the panel draws a cross instead
                // of a dot.
                if (variables.rc1.rawValue == 65535)
                {
                    bad = true;
                }
                // With independent mixing only the first channel drives the motor, so the second
                // one is neither plotted nor checked.
                if (cachedParameters.mixingMode != SmcMixingMode.independent)
                {
                    if (variables.rc2.rawValue == 65535)
                    {
                        bad = true;
                    }
                    xValue = variables.rc2.scaledValue;
                    xLabel = "RC2";
                }

                updateChannelPanel(variables.rc1.scaledValue, xValue, bad, xLabel, "RC1");
            }
            else
            {
                if (variables.analog1.rawValue == 65535)
                {
                    bad = true;
                }
                if (cachedParameters.mixingMode != SmcMixingMode.independent)
                {
                    if (variables.analog2.rawValue == 65535)
                    {
                        bad = true;
                    }
                    xValue = variables.analog2.scaledValue;
                    xLabel = "AN2";
                }

                updateChannelPanel(variables.analog1.scaledValue, xValue, bad, xLabel, "AN1");
            }
        }

        /// <summary>
        /// Updates the error table and the "motor stopped" banner. errorStatus holds the errors
        /// stopping the motor now, while errorOccurred and serialErrorOccurred flag errors that
        /// happened since the last read. Each flagged bit adds one to the matching control's count.
        /// A control whose Error and SerialError bits both fire in one tick gains 2. Counts only
        /// drop to zero on connect or through the reset button.
        /// </summary>
        private void updateErrorStatus(SmcVariables variables)
        {
            // Update the error table.
            foreach (ErrorControl errorControl in errorControls)
            {
                errorControl.Stopping = (0 != (variables.errorStatus & errorControl.Error));
                if (0 != (variables.errorOccurred & errorControl.Error))
                {
                    errorControl.Count++;
                }
                if (0 != (variables.serialErrorOccurred & errorControl.SerialError))
                {
                    errorControl.Count++;
                }
            }

            // Any active error shows the banner. While Resume is available the banner just prompts
            // for it. Otherwise the safe-start bit is masked off and the rest is matched exactly.
            // For example, lowVin alone gives the low-VIN text, but lowVin together with overheat
            // matches no case and falls to the general message.
            if (variables.errorStatus != SmcError.none)
            {
                string message;

                if (resumeButton.Enabled)
                {
                    message = "Motor stopped.  Press Resume to start.";
                }
                else
                {
                    switch (variables.errorStatus & ~SmcError.safeStartViolation)
                    {
                        // After the mask, none means a safe-start violation is the only error
                        // left, because errorStatus was not none. The sentence ends in "inputs."
                        // when mixing uses two channels.
                        case SmcError.none:
                            if (cachedParameters.inputMode == SmcInputMode.serial)
                            {
                                message = "Motor stopped.";
                            }
                            else
                            {
                                message = "Motor stopped because of Safe Start Violation. Center the input" +
                                    (cachedParameters.mixingMode != SmcMixingMode.independent ? "s." : ".");
                            }

                            break;

                        // Only the limit/kill switch bit is left besides safe start.
                        case SmcError.limitSwitch:
                            if (resumeButton.Enabled)
                            {
                                message = "Motor stopped.";
                            }
                            else
                            {
                                message = "Motor stopped because limit/kill switch is active.";
                            }
                            break;

                        case SmcError.lowVin:
                            // Below 1000 mV the input counts as disconnected rather than just low.
                            // For example, 400 mV gives the "disconnected" text and 5200 mV gives
                            // "too low".
                            if (variables.vinMv < 1000)
                            {
                                message = "Motor stopped because VIN is disconnected.";
                            }
                            else
                            {
                                message = "Motor stopped because VIN is too low.";
                            }
                            break;

                        case SmcError.highVin:
                            message = "Motor stopped because VIN is too high.";
                            break;


                        case SmcError.invalidChannel:
                            message = "Motor stopped because required channel is invalid.";
                            break;

                        case SmcError.errLineHigh:
                            message = "Motor stopped because ERR line is high.";
                            break;

                        case SmcError.motorDriverFault:
                            message = "Motor stopped because of motor driver error.";
                            break;

                        case SmcError.overheat:
                            message = "Motor stopped because temperature is too high.";
                            break;
                        case SmcError.serialError:
                            message = "Motor stopped because of serial error.";
                            break;

                        default:
                            message = "Motor stopped because of errors.";
                            break;
                    }
                }

                motorStoppedLabel.Text = message;
                motorStoppedLabel.Visible = true;
            }
            else
            {
                motorStoppedLabel.Visible = false;
            }
        }

        /// <summary>
        /// Fills in the general status fields. At zero speed the status text shows the brake amount
        /// out of 32, for example "Braking (32/32)"; at any other speed it shows "Driving".
        /// </summary>
        private void updateConditions(SmcVariables variables)
        {
            if (variables.speed == 0)
            {
                status.Text = "Braking (" + variables.brakeAmount + "/32)";
            }
            else
            {
                status.Text = "Driving";
            }

            // A baud rate register of 0 has no rate to convert, so "N/A" is shown.
            if (variables.baudRateRegister == 0)
            {
                baudRate.Text = "N/A";
            }
            else
            {
                baudRate.Text = Smc.convertBaudRegisterToBps(variables.baudRateRegister).ToString();
            }

            // Shows millivolts as volts with one decimal, for example 12345 mV becomes "12.3 V".
            vinStatus.Text = (variables.vinMv / (decimal)1000).ToString("F1") + " V";

            // The overheat error bit and the over-temperature limit bit let the temperature label
            // tell stopping apart from gradual limiting.
            bool tempErrorActive = 0 != (variables.errorStatus & SmcError.overheat);
            bool tempLimitActive = 0 != (variables.limitStatus & SmcLimitStatus.overTemperatureNow);
            updateTemperatureDisplay(tempLabel, variables.temperature, variables.targetSpeed,
                tempErrorActive, tempLimitActive);


            // Splits the millisecond uptime into h:mm:ss. For example, 3723500 ms is 3723 s, which
            // is 62 min and 1 h, shown as "1:02:03".
            uint totalSeconds = variables.timeMs / 1000;
            uint totalMinutes = totalSeconds / 60;
            uint totalHours = totalMinutes / 60;

            onTime.Text = String.Format("{0}:{1:D2}:{2:D2}", totalHours, totalMinutes % 60, totalSeconds % 60);

            rcPeriod.Text = Smc.rcPeriodToString(variables.rcPeriod);
        }

        /// <summary>
        /// Shows the motor limits the device is using now and highlights the ones holding the motor
        /// back. The device reports only which kind of limit is active, so the direction and the
        /// field to highlight are worked out from the signs of speed and targetSpeed.
        /// </summary>
        private void updateMotorLimitStatus(SmcVariables variables)
        {
            currentMaxSpeedForward.Text = speedToString((short)variables.forwardLimits.maxSpeed);
            currentStartingSpeedForward.Text = startingSpeedToString(variables.forwardLimits.startingSpeed);
            currentMaxAccelerationForward.Text = Smc.accelDecelToString(variables.forwardLimits.maxAcceleration);
            currentMaxDecelerationForward.Text = Smc.accelDecelToString(variables.forwardLimits.maxDeceleration);
            currentBrakeDurationForward.Text = variables.forwardLimits.brakeDuration.ToString();
            
            currentMaxSpeedReverse.Text = speedToString((short)variables.reverseLimits.maxSpeed);
            currentStartingSpeedReverse.Text = startingSpeedToString(variables.reverseLimits.startingSpeed);
            currentMaxAccelerationReverse.Text = Smc.accelDecelToString(variables.reverseLimits.maxAcceleration);
            currentMaxDecelerationReverse.Text = Smc.accelDecelToString(variables.reverseLimits.maxDeceleration);
            currentBrakeDurationReverse.Text = variables.reverseLimits.brakeDuration.ToString();

            // Indicate any motor limits that are currently active and affecting the motor.
            bool maxSpeedForwardLimited = false;
            bool maxSpeedReverseLimited = false;
            bool startingSpeedForwardLimited = false;
            bool startingSpeedReverseLimited = false;

            bool maxAccelerationForwardLimited = false;
            bool maxAccelerationReverseLimited = false;
            bool maxDecelerationForwardLimited = false;
            bool maxDecelerationReverseLimited = false;
            bool brakeDurationForwardLimited = false;
            bool brakeDurationReverseLimited = false;

            // One bit covers acceleration, deceleration and brake-duration limiting. At zero speed
            // a brake duration is being served: a negative target highlights the forward one, and
            // any other target, including 0, highlights the reverse one. When moving forward, a
            // target above speed means accelerating and anything else means decelerating. For
            // example, speed 1000 with target 3200 highlights forward acceleration, and target
            // -500 highlights forward deceleration. Reverse mirrors this with the comparison
            // flipped.
            if (0 != (variables.limitStatus & SmcLimitStatus.accelDecelBrakeLimited))
            {
                if (variables.speed == 0)
                {
                    if (variables.targetSpeed < 0)
                    {
                        brakeDurationForwardLimited = true;
                    }
                    else
                    {
                        brakeDurationReverseLimited = true;
                    }
                }
                else if (variables.speed > 0)
                {
                    if (variables.targetSpeed > variables.speed)
                    {
                        maxAccelerationForwardLimited = true;
                    }
                    else
                    {
                        maxDecelerationForwardLimited = true;
                    }
                }
                else // speed < 0
                {
                    if (variables.targetSpeed < variables.speed)
                    {
                        maxAccelerationReverseLimited = true;
                    }
                    else
                    {
                        maxDecelerationReverseLimited = true;
                    }
                }
            }

            // A positive target highlights the forward row; a target of zero or below highlights
            // the reverse row.
            if (0 != (variables.limitStatus & SmcLimitStatus.maxSpeedLimited))
            {
                if (variables.targetSpeed > 0)
                {
                    maxSpeedForwardLimited = true;
                }
                else
                {
                    maxSpeedReverseLimited = true;
                }
            }

            if (0 != (variables.limitStatus & SmcLimitStatus.startingSpeedLimited))
            {
                if (variables.targetSpeed > 0)
                {
                    startingSpeedForwardLimited = true;
                }
                else
                {
                    startingSpeedReverseLimited = true;
                }
            }

            // Every field's highlight is set on every tick, so a limit that has ended loses its
            // colour on the next update.
            setHighlight(currentMaxSpeedForward, maxSpeedForwardLimited);
            setHighlight(currentMaxSpeedReverse, maxSpeedReverseLimited);
            setHighlight(currentStartingSpeedForward, startingSpeedForwardLimited);
            setHighlight(currentStartingSpeedReverse, startingSpeedReverseLimited);

            setHighlight(currentMaxAccelerationForward, maxAccelerationForwardLimited);
            setHighlight(currentMaxAccelerationReverse, maxAccelerationReverseLimited);
            setHighlight(currentMaxDecelerationForward, maxDecelerationForwardLimited);
            setHighlight(currentMaxDecelerationReverse, maxDecelerationReverseLimited);
            setHighlight(currentBrakeDurationForward, brakeDurationForwardLimited);
            setHighlight(currentBrakeDurationReverse, brakeDurationReverseLimited);
        }

        /// <summary>
        /// In serial mode the manual speed box works only while no error is active. Resume is
        /// offered only when there is an error, no kill-switch channel is active, and the only
        /// errors left are safe start and/or serial error. For example, safeStartViolation alone
        /// enables Resume, while lowVin does not. In other modes Resume follows the neutralStart
        /// limit bit alone.
        /// </summary>
        private void updateButtonsAndSpeedBox(SmcVariables variables)
        {
            // Update buttons and speed form box.
            stopMotorButton.Enabled = true;
            if (cachedParameters.inputMode == SmcInputMode.serial)
            {
                manualSpeedGroupBox.Enabled = (variables.errorStatus == SmcError.none);
                resumeButton.Enabled = (variables.errorStatus != SmcError.none) &&
                    0 == (variables.limitStatus & killSwitchMask) &&
                    0 == (variables.errorStatus & ~(SmcError.safeStartViolation | SmcError.serialError));
            }
            else
            {
                manualSpeedGroupBox.Enabled = false;
                resumeButton.Enabled = 0 != (variables.limitStatus & SmcLimitStatus.neutralStart);
            }
        }

        /// <summary>
        /// temp is compared directly with overTempMin and overTempMax from cachedParameters, so it
        /// is in the same units as those settings. At or above the maximum the label shows the
        /// stopping colour. Between the two thresholds, the colour depends on the limit mode and on
        /// which flag the device reports. Below the minimum there is no highlight.
        /// </summary>
        void updateTemperatureDisplay(Label label, ushort temp, short targetSpeed,
            bool tempErrorActive, bool tempLimitActive)
        {
            // Update the background color of the temperature label to show the user
            // whether over-temperature starts to happen.
            if (temp >= cachedParameters.overTempMax)
            {
                highlightStoppingMotor(label);
            }
            else if (temp >= cachedParameters.overTempMin)
            {
                // In hysteresis mode (not gradual) the overheat error means the motor is stopped.
                // In gradual mode the limit bit means the speed is being reduced. Otherwise the
                // temperature is only approaching the limit.
                if (!cachedParameters.tempLimitGradual && tempErrorActive)
                {
                    highlightStoppingMotor(label);
                }
                else if (cachedParameters.tempLimitGradual && tempLimitActive)
                {
                    highlightLimit(label);
                }
                else
                {
                    highlightMinor(label);
                }
            }
            else
            {
                hightlightOff(label);
            }
            label.Text = Smc.temperatureToString(temp);
        }

        /// <summary>
        /// Draws into the off-screen bitmap and then copies it onto the panel in one step. ch1 is
        /// plotted on the vertical axis and ch2 on the horizontal one. Both range from -3200 to
        /// 3200.
        /// </summary>
        private void updateChannelPanel(int ch1, int ch2, bool bad, string xLabel, string yLabel)
        {
            // Create Graphics from the bitmap and clear it.
            Graphics g = Graphics.FromImage(channelPanelImg);
            g.Clear(Color.White);

            // Enable anti-aliasing.
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Add axis labels.
            Font labelFont = new Font(FontFamily.GenericSansSerif, 7);
            // The labels are drawn before the transform below, so their positions are in plain
            // panel pixels.
            if (xLabel != "")
                g.DrawString(xLabel, labelFont, Brushes.Gray, 10, channelPanel.Height / 2 + 3);
            if (yLabel != "")
                g.DrawString(yLabel, labelFont, Brushes.Gray, channelPanel.Width / 2 + 3,
                    channelPanel.Height - g.MeasureString(yLabel, labelFont).Height - 5);
            labelFont.Dispose();

            // Moves the origin to the middle of the drawing area so that 0,0 is the centre.
            g.TranslateTransform(channelPanel.Width / 2.0f, channelPanel.Width / 2.0f);
            // Scales by 50/32/100 = 1/64 pixel per unit and flips the y axis so positive values
            // point up. ±3200 lands 50 pixels from the centre. Pen widths are in units too: 50
            // units is under one pixel, and 160 units is 2.5 pixels.
            g.ScaleTransform(50.0f / 32 / 100, -50.0f / 32 / 100);

            // Draw the gray lines from {-3200, 0} to {3200, 0} and from {0, -3200} to {0, 3200}.
            Pen gray = new Pen(Color.Gray, 50);
            g.DrawRectangle(gray, -3200, -3200, 6400, 6400);
            g.DrawLine(gray, -3200, 0, 3200, 0);
            g.DrawLine(gray, 0, -3200, 0, 3200);
            gray.Dispose();

            if (bad)
            {
                // A bad reading is drawn as a half-transparent grey cross, 576 units (9 pixels)
                // across, centred on the last values.
                Pen x = new Pen(Color.FromArgb(150, Color.Gray), 160);
                g.DrawLine(x, ch2 - 288, ch1 - 288, ch2 + 288, ch1 + 288);
                g.DrawLine(x, ch2 - 288, ch1 + 288, ch2 + 288, ch1 - 288);
                x.Dispose();
            }
            else
            {
                Brush b;
                // The dot is red when both values are exactly zero and green otherwise. Its
                // diameter is 576 units, which is 9 pixels.
                if (ch1 == 0 && ch2 == 0)
                {
                    b = new SolidBrush(Color.FromArgb(150, Color.Red));
                }
                else
                {
                    b = new SolidBrush(Color.FromArgb(150, Color.Green));
                }
                g.FillEllipse(b, ch2 - 288, ch1 - 288, 576, 576);
                b.Dispose();
            }


            // Draw the bitmap image onto the channel panel.
            Graphics h = channelPanel.CreateGraphics();
            h.DrawImage(channelPanelImg, channelPanel.ClientRectangle);
            h.Dispose();

            // Dispose of the resources we created in the beginning of this method.
            g.Dispose();
        }

        /// <summary>
        /// Setting windowClosed lets both background loops end at their next check. The bitmap is
        /// disposed here because the form's lifetime has ended.
        /// </summary>
        private void MainWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            windowClosed = true;
            channelPanelImg.Dispose();
        }

        // Set once Exit has asked, so FormClosing does not ask the same question again.
        bool exitConfirmed;

        /// <summary>
        /// Enabled Apply with a device connected means there are form edits the device has not
        /// received, so the user is asked before closing. Answering No cancels the exit.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (device != null && ApplyButton.Enabled)
            {
                if (!confirm("The settings you changed have not been applied to the device.\n"
                    + "If you exit now, those changes will be lost.\n"
                    + "Are you sure you want to exit?", "Exit Confirmation"))
                {
                    return;
                }
                exitConfirmed = true;
            }

            Close();
        }

        /// <summary>
        /// Also runs for the title-bar close. It asks only when exitToolStripMenuItem_Click has not
        /// already asked. Setting e.Cancel keeps the window open.
        /// </summary>
        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (device != null && ApplyButton.Enabled && !exitConfirmed)
            {
                if (!confirm("The settings you changed have not been applied to the device.\n"
                    + "If you exit now, those changes will be lost.\n"
                    + "Are you sure you want to exit?", "Exit Confirmation"))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a settings object from the form controls. Display units are converted to device
        /// units as it goes: times 100 for the command timeout (1.5 becomes 150), times 10 for the
        /// temperatures (70.5 becomes 705), and volts to millivolts (5.5 becomes 5500). The casts
        /// truncate decimals. The PWM mode is always bidirectional.
        /// </summary>
        public SmcSettings getSmcSettings()
        {
            // currentProductId is passed to the constructor.
            SmcSettings s = new SmcSettings(currentProductId);

            // Get settings from the form.
            s.neverSuspend = neverSuspend.Checked;
            s.uartResponseDelay = uartResponseDelay.Checked;
            s.useFixedBaudRate = useFixedBaudRate.Checked;
            s.disableSafeStart = disableSafeStart.Checked;
            s.fixedBaudRateBps = (uint)fixedBaudRateBps.Value;
            // SelectedItem holds a boxed int, so it is unboxed as int before narrowing to ushort.
            s.speedUpdatePeriod = (ushort)(int)speedUpdatePeriod.SelectedItem;
            s.commandTimeout = (ushort)(commandTimeout.Value * 100);
            s.serialDeviceNumber = (byte)serialDeviceNumber.Value;
            if (crcModeReceive.Checked)
            {
                s.crcMode = SmcCrcMode.receive;
            }
            else if (crcModeReceiveAndSend.Checked)
            {
                s.crcMode = SmcCrcMode.receiveAndSend;
            }
            else
            {
                s.crcMode = SmcCrcMode.disabled;
            }

            s.overTempMin = (ushort)(overTempMin.Value * 10);
            s.overTempMax = (ushort)(overTempMax.Value * 10);
            s.inputMode = inputMode;
            s.pwmMode = SmcPwmMode.bidirectional;
            s.pwmPeriodFactor = (byte)pwmFrequency.SelectedValue;
            s.mixingMode = mixingMode;
            s.motorInvert = motorInvert.Checked;

            s.consecGoodPulses = (byte)consecGoodPulses.Value;
            s.minPulsePeriod = (ushort)minPulsePeriod.Value;
            s.maxPulsePeriod = (ushort)maxPulsePeriod.Value;
            s.rcTimeout = (ushort)rcTimeout.Value;
            s.ignorePotDisconnect = ignorePotDisconnect.Checked;
            s.tempLimitGradual = tempLimitGradual.Checked;
            // The bar runs in hundredths of a step. Integer division drops the rest, so 3250 gives
            // 32. Any result above 32 is capped at 32.
            s.speedZeroBrakeAmount = (byte)(speedZeroBrakeAmountBar.Value / 100);
            if (s.speedZeroBrakeAmount > 32)
                s.speedZeroBrakeAmount = 32;
            s.ignoreErrLineHigh = ignoreErrLineHigh.Checked;

            s.vinMultiplierOffset = (short)vinMultiplierOffset.Value;
            s.lowVinShutoffTimeout = (ushort)lowVinShutoffTimeout.Value;
            s.lowVinShutoffMv = (ushort)(lowVinShutoffV.Value * 1000);
            s.lowVinStartupMv = (ushort)(lowVinStartupV.Value * 1000);
            s.highVinShutoffMv = (ushort)(highVinShutoffV.Value * 1000);

            if (serialModeAscii.Checked)
            {
                s.serialMode = SmcSerialMode.ascii;
            }
            else
            {
                s.serialMode = SmcSerialMode.binary;
            }

            s.forwardLimits.maxSpeed = (ushort)maxSpeedForward.Value;
            s.reverseLimits.maxSpeed = (ushort)maxSpeedReverse.Value;
            s.forwardLimits.startingSpeed = (ushort)startingSpeedForward.Value;
            s.reverseLimits.startingSpeed = (ushort)startingSpeedReverse.Value;
            s.forwardLimits.maxAcceleration = (ushort)maxAccelerationForward.Value;
            s.reverseLimits.maxAcceleration = (ushort)maxAccelerationReverse.Value;
            s.forwardLimits.maxDeceleration = (ushort)maxDecelerationForward.Value;
            s.reverseLimits.maxDeceleration = (ushort)maxDecelerationReverse.Value;
            s.forwardLimits.brakeDuration = (ushort)brakeDurationForward.Value;
            s.reverseLimits.brakeDuration = (ushort)brakeDurationReverse.Value;

            // channelSettingsControls holds rc1, rc2, analog1 and analog2 in that order, as built
            // in the constructor, so these indexes fixed which channel each setting is read from.
            s.rc1 = channelSettingsControls[0].getChannelSettings();
            s.rc2 = channelSettingsControls[1].getChannelSettings();
            s.analog1 = channelSettingsControls[2].getChannelSettings();
            s.analog2 = channelSettingsControls[3].getChannelSettings();

            return s;
        }

        /// <summary>
        /// Loads a settings object into the form controls, the reverse of getSmcSettings with the
        /// unit conversions undone. suppressEnableApplyButton keeps the change events raised along
        /// the way from enabling Apply. Values the controls can't hold are replaced with a fallback
        /// and a warning where a check is written. A NumericUpDown outside its range throws
        /// ArgumentOutOfRangeException, and where no catch is written here that exception reaches
        /// the caller.
        /// </summary>
        public void setSmcSettings(SmcSettings s)
        {
            suppressEnableApplyButton = true;

            // Apply settings to form.
            neverSuspend.Checked = s.neverSuspend;
            uartResponseDelay.Checked = s.uartResponseDelay;
            // These are radio-button pairs, so the opposite option is set by checking the other
            // button.
            if (s.useFixedBaudRate)
            {
                useFixedBaudRate.Checked = true;
            }
            else
            {
                autoDetectBaudRate.Checked = true;
            }
            disableSafeStart.Checked = s.disableSafeStart;
            fixedBaudRateBps.Value = s.fixedBaudRateBps;
            speedUpdatePeriod.SelectedItem = (int)s.speedUpdatePeriod;
            // A period missing from the list leaves SelectedIndex at -1. The form then falls back
            // to 1 ms and warns.
            if (speedUpdatePeriod.SelectedIndex == -1)
            {
                warning("The Speed Update Period setting loaded (" + s.speedUpdatePeriod + " ms) is not allowed.\n" +
                    "It has been changed to 1.", "Speed Update Period warning");
                speedUpdatePeriod.SelectedItem = 1;
            }

            commandTimeout.Value = s.commandTimeout / (decimal)100;
            serialDeviceNumber.Value = s.serialDeviceNumber;

            switch (s.crcMode)
            {
                case SmcCrcMode.receive:
                    crcModeReceive.Checked = true;
                    break;

                case SmcCrcMode.receiveAndSend:
                    crcModeReceiveAndSend.Checked = true;
                    break;

                default:
                    crcModeDisabled.Checked = true;
                    break;
            }

            overTempMax.Value = s.overTempMax / (decimal)10;
            overTempMin.Value = s.overTempMin / (decimal)10;

            pwmFrequency.SelectedValue = s.pwmPeriodFactor;
            // An unlisted PWM period factor also leaves index -1. The first entry is then used,
            // which the warning calls the largest allowed frequency.
            if (pwmFrequency.SelectedIndex == -1)
            {
                warning("The PWM Frequency setting loaded is not allowed.\n"
                    + "It has been changed to the largest allowed PWM frequency.", "PWM Frequency Warning");
                pwmFrequency.SelectedIndex = 0;
            }
            motorInvert.Checked = s.motorInvert;
            consecGoodPulses.Value = s.consecGoodPulses;
            minPulsePeriod.Value = s.minPulsePeriod;
            maxPulsePeriod.Value = s.maxPulsePeriod;
            rcTimeout.Value = s.rcTimeout;
            ignorePotDisconnect.Checked = s.ignorePotDisconnect;
            if (s.tempLimitGradual)
            {
                tempLimitGradual.Checked = true;
            }
            else
            {
                tempLimitHysteresis.Checked = true;
            }

            try
            {
                speedZeroBrakeAmountBar.Value = s.speedZeroBrakeAmount * 100;
            }
            catch (ArgumentOutOfRangeException)
            {
                // 3200 on the bar is a brake amount of 32, the value named in the warning.
                speedZeroBrakeAmountBar.Value = 3200;
                warning("The Speed Zero Brake Amount setting loaded (" + s.speedZeroBrakeAmount + ") is out of range.\n"
                    + "It has been changed to 32.", "Speed Zero Brake Amount warning");
            }
            ignoreErrLineHigh.Checked = s.ignoreErrLineHigh;

            vinMultiplierOffset.Value = s.vinMultiplierOffset;
            lowVinShutoffTimeout.Value = s.lowVinShutoffTimeout;

            try
            {
                lowVinShutoffV.Value = s.lowVinShutoffMv / (decimal)1000;
            }
            catch (ArgumentOutOfRangeException)
            {
                lowVinShutoffV.Value = (decimal)5.5;
                warning("The low VIN shutoff voltage loaded (" + s.lowVinShutoffMv / (decimal)1000 + ") is out of range.\n"
                    + "It has been changed to 5.5.", "Low VIN shutoff warning.");
            }

            try
            {
                lowVinStartupV.Value = s.lowVinStartupMv / (decimal)1000;
            }
            catch (ArgumentOutOfRangeException)
            {
                // The fallback is 0.5 V above the shutoff voltage, capped at the control's
                // maximum. For example, a 6.0 V shutoff gives 6.5 V. This depends on
                // lowVinShutoffV having been set above.
                lowVinStartupV.Value = Math.Min(lowVinStartupV.Maximum, lowVinShutoffV.Value + (decimal)0.5);
                warning("The low VIN startup voltage loaded (" + s.lowVinStartupMv / (decimal)1000 + ") is out of range.\n"
                    + "It has been changed to " + lowVinStartupV.Value + ".", "Low VIN startup warning.");
            }

            try
            {
                highVinShutoffV.Value = s.highVinShutoffMv / (decimal)1000;
            }
            catch (ArgumentOutOfRangeException)
            {
                // The fallback is the default high-VIN shutoff for the current product, capped at
                // the control's maximum.
                highVinShutoffV.Value = Math.Min(highVinShutoffV.Maximum, new SmcSettings(currentProductId).highVinShutoffMv / (decimal)1000);
                warning("The high VIN startup shutoff voltage loaded (" + s.highVinShutoffMv / (decimal)1000 + ") is out of range.\n"
                    + "It has been changed to " + highVinShutoffV.Value + ".", "High VIN shutoff warning.");
            }

            if (s.serialMode == SmcSerialMode.ascii)
            {
                serialModeAscii.Checked = true;
            }
            else
            {
                serialModeBinary.Checked = true;
            }

            // While the limit boxes are filled, the change handlers must not copy forward values
            // onto the reverse boxes. Otherwise reverse values could be overwritten partway
            // through. Once all of them are set, asymmetry is worked out by comparing the two
            // limit sets with Equals, and updateReverseLimitControls runs once.
            suppressMotorLimitEvents = true;
            maxSpeedForward.Value = s.forwardLimits.maxSpeed;
            maxSpeedReverse.Value = s.reverseLimits.maxSpeed;
            startingSpeedForward.Value = s.forwardLimits.startingSpeed;
            startingSpeedReverse.Value = s.reverseLimits.startingSpeed;
            maxAccelerationForward.Value = s.forwardLimits.maxAcceleration;
            maxAccelerationReverse.Value = s.reverseLimits.maxAcceleration;
            maxDecelerationForward.Value = s.forwardLimits.maxDeceleration;
            maxDecelerationReverse.Value = s.reverseLimits.maxDeceleration;
            brakeDurationForward.Value = s.forwardLimits.brakeDuration;
            brakeDurationReverse.Value = s.reverseLimits.brakeDuration;
            motorAsymmetric.Checked = !(s.reverseLimits.Equals(s.forwardLimits));
            updateReverseLimitControls();
            suppressMotorLimitEvents = false;

            // An input mode that is neither analog nor rcPwm selects the serial/USB option.
            switch (s.inputMode)
            {
                case SmcInputMode.analog:
                    inputModeAnalog.Checked = true;
                    break;
                case SmcInputMode.rcPwm:
                    inputModeRc.Checked = true;
                    break;
                default:
                    inputModeSerialUsb.Checked = true;
                    break;
            }

            switch (s.mixingMode)
            {
                case SmcMixingMode.mixedLeftStick:
                    mixingModeLeft.Checked = true;
                    break;
                case SmcMixingMode.mixedRightStick:
                    mixingModeRight.Checked = true;
                    break;
                default:
                    mixingModeNone.Checked = true;
                    break;
            }

            // All the per-channel settings are applied here.
            // We apply them here instead of in the channel settings controls so that we can change
            // the scaling method and mixing setting displays temporarily to show the values that
            // will be loaded.
            channelSettingsControls[0].setChannelSettings(s.rc1, s.inputMode, s.mixingMode);
            channelSettingsControls[1].setChannelSettings(s.rc2, s.inputMode, s.mixingMode);
            channelSettingsControls[2].setChannelSettings(s.analog1, s.inputMode, s.mixingMode);
            channelSettingsControls[3].setChannelSettings(s.analog2, s.inputMode, s.mixingMode);

            // If an exception ends this method early, this line is skipped. The load handler
            // clears the flag itself after a failure.
            suppressEnableApplyButton = false;
        }

        /// <summary>
        /// Shows the channel page that matters for the current input mode. Serial mode has no case,
        /// so the selection stays as it was. Setting SelectedIndex raises
        /// channelListBox_SelectedIndexChanged, which swaps the visible control.
        /// </summary>
        private void selectAppropriateChannel()
        {
            switch (inputMode)
            {
                case SmcInputMode.rcPwm:
                    channelListBox.SelectedIndex = channelSettingsControls.IndexOf(rc1Settings);
                    break;
                case SmcInputMode.analog:
                    channelListBox.SelectedIndex = channelSettingsControls.IndexOf(analog1Settings);
                    break;
            }
        }

        /// <summary>
        /// With a device connected, it asks for confirmation, tells the device to start its
        /// bootloader, then disconnects and refreshes the form. The disconnect and refresh still
        /// run if starting the bootloader threw, so the form does not keep a device that is
        /// leaving. The upgrade dialog opens either way. It gets Smc.getConnectedBootloaders as a
        /// delegate to call for itself.
        /// </summary>
        private void upgradeFirmwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (device != null)
            {
                if (!confirm("This action will restart the device in bootloader mode, which\n"
                    + "is used for firmware upgrades.  The device will disconnect\n"
                    + "and reappear to your system as a new device.\n"
                    + "Are you sure you want to proceed?", "Firmware Upgrade"))
                {
                    return;
                }
                try
                {
                    device.startBootloader();
                }
                catch (Exception ex)
                {
                    displayException(ex);
                }
                try
                {
                    disconnect();
                    updateFormFromDeviceAndRegistry();
                }
                catch (Exception ex)
                {
                    displayException(ex);
                }
            }

            FirmwareUpgradeForm firmwareForm =
                new FirmwareUpgradeForm(Smc.getConnectedBootloaders);
            firmwareForm.ShowDialog(this);
        }

        /// <summary>
        /// The form is read before the file dialog opens, so form errors are shown before the user
        /// picks a file. SettingsFile.save also receives the device. The writer and stream are
        /// closed after the try/catch, so they close on both the success and the error path; the
        /// writer is closed first so its buffer is flushed.
        /// </summary>
        private void saveSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (device == null)
            {
                displayException("You must first connect to a device.");
                return;
            }

            SmcSettings settings;
            try
            {
                settings = getSmcSettings();
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error loading settings from the form.");
                return;
            }

            if (saveSettingsFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            Stream stream = null;
            StreamWriter writer = null;
            try
            {
                stream = saveSettingsFileDialog.OpenFile();
                writer = new StreamWriter(stream);

                SettingsFile.save(settings, writer, device);
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error saving the settings file.");
            }
            if (writer != null) writer.Close();
            if (stream != null) stream.Close();
        }

        /// <summary>
        /// Reads a settings file into the form only. Nothing goes to the device until Apply is
        /// used. Warnings from parsing and from fixSettings are gathered into one list and shown
        /// together. Cancelling the dialog returns from inside the try, and the finally still runs
        /// with nothing to close.
        /// </summary>
        private void loadSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (device == null)
            {
                displayException("You must first connect to a device.");
                return;
            }

            Stream stream = null;
            StreamReader reader = null;
            SmcSettings settings = null;

            try
            {
                if (openSettingsFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                stream = openSettingsFileDialog.OpenFile();
                reader = new StreamReader(stream);

                List<string> warnings = new List<string>();
                settings = SettingsFile.load(reader, warnings, currentProductId);
                Smc.fixSettings(settings, warnings, currentProductId);
                displaySettingWarnings(warnings, "There were problems with the settings file:", "");
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error loading the settings file.");
                return;
            }
            finally
            {
                // The finally closes the reader and the stream on success, failure and the cancel
                // return alike.
                if (reader != null) reader.Close();
                if (stream != null) stream.Close();
            }

            try
            {
                setSmcSettings(settings);
                selectAppropriateChannel();
            }
            catch (Exception ex)
            {
                displayException(ex, "Error applying settings to form.");
            }

            // This clears the flag even when setSmcSettings threw before clearing it. Apply is
            // then enabled, because the form now differs from the device.
            suppressEnableApplyButton = false;
            EnableApplyButton(sender, e);
        }

        private void cutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only text boxes support the edit commands. For any other focused control, or no
            // focus in this window, the command does nothing.
            var t = focusedControl() as TextBoxBase;
            if (t != null)
            {
                t.Cut();
            }
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var t = focusedControl() as TextBoxBase;
            if (t != null)
            {
                t.Copy();
            }
        }

        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var t = focusedControl() as TextBoxBase;
            if (t != null)
            {
                t.Paste();
            }
        }

        /// <summary>
        /// Walks down the control tree from the form, following the child that contains focus,
        /// until it reaches a control with no children. It returns null if the window has no focus,
        /// or if at some level no child claims focus because the focus sits on a container itself.
        /// </summary>
        private Control focusedControl()
        {
            Control c = this;
            if (!c.ContainsFocus) return null;

            while (c.Controls.Count != 0)
            {
                Control focusedChild = null;
                foreach (Control child in c.Controls)
                {
                    if (child.ContainsFocus)
                    {
                        focusedChild = child;
                        break;
                    }
                }

                if (focusedChild == null)
                {
                    return null;
                }
                c = focusedChild;
            }

            return c;
        }

        const string title = "Simple Motor Controller Configuration Utility";

        /// <summary>
        /// Null whenever no controller is connected. Every method that talks to the device either
        /// checks this or runs only when controls are enabled by updateStatus.
        /// </summary>
        Smc device;
        /// <summary>
        /// volatile because the UI thread writes it and the two background loops read it without a
        /// lock.
        /// </summary>
        volatile bool windowClosed;
        /// <summary>
        /// The settings last read from the device, set only by updateFormFromDeviceAndRegistry. The
        /// status displays use it so they match what the device is doing, not what the form shows.
        /// </summary>
        SmcSettings cachedParameters;
        List<ChannelSettingsControl> channelSettingsControls;
        List<ErrorControl> errorControls;
        /// <summary>
        /// Non-null only while a channel wizard dialog is open. This lets updateStatus feed it
        /// readings and the status loop poll faster.
        /// </summary>
        ChannelWizard channelWizardForm;
        ChannelWizard motorWizardForm = null;
        Bitmap channelPanelImg;
        /// <summary>
        /// When set, EnableApplyButton does nothing, so filling the form from code does not count
        /// as a user edit.
        /// </summary>
        bool suppressEnableApplyButton;
        /// <summary>
        /// When set, limit-box change handlers don't mirror forward limits onto reverse ones.
        /// </summary>
        bool suppressMotorLimitEvents;
        /// <summary>
        /// When set, deviceList_SelectedIndexChanged returns at once, so filling or resetting the
        /// list from code does not connect or disconnect.
        /// </summary>
        bool updatingDeviceList;

        delegate void InvokeDelegate();

        /// <summary>
        /// The order of channelSettingsControls has to match the channel list box and the indexes
        /// in getSmcSettings and setSmcSettings. The bitmap is created at the panel's size for
        /// updateChannelPanel. The placeholder item is added at index 0 and selected.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Text = title;
            channelSettingsControls = new List<ChannelSettingsControl> { rc1Settings, rc2Settings, analog1Settings, analog2Settings };
            channelListBox.SelectedIndex = 0;
            channelPanelImg = new Bitmap(channelPanel.Width, channelPanel.Height);
            deviceList.Items.Add("Not connected");
            deviceList.SelectedIndex = 0;
        }

        /// <summary>
        /// The polling threads start only once the form is shown, so BeginInvoke has a window
        /// handle to post to. As background threads, they do not keep the process alive after the
        /// window closes.
        /// </summary>
        private void MainWindow_Shown(object sender, EventArgs e)
        {
            new Thread(backgroundUpdateDeviceList) { IsBackground = true }.Start();
            new Thread(backgroundUpdateStatus) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The product ID used for default settings: the connected device's, otherwise the first
        /// listed device's, otherwise 0 when the list is empty.
        /// </summary>
        ushort currentProductId
        {
            get
            {
                if (device != null) return device.productId;
                return deviceList.Items.Count > 1 ? ((DeviceListItem)deviceList.Items[1]).productId : (ushort)0;
            }
        }

        SmcInputMode inputMode
        {
            // Reads the radio buttons: analog, then RC, and anything else is serial.
            get { return inputModeAnalog.Checked ? SmcInputMode.analog : inputModeRc.Checked ? SmcInputMode.rcPwm : SmcInputMode.serial; }
        }

        SmcMixingMode mixingMode
        {
            get { return mixingModeLeft.Checked ? SmcMixingMode.mixedLeftStick : mixingModeRight.Checked ? SmcMixingMode.mixedRightStick : SmcMixingMode.independent; }
        }

        bool standardUnitsInStatusTab { get { return standardUnitsCheckBox.Checked; } }

        /// <summary>
        /// The limit status bits of the channels that the device uses as kill switches.
        /// </summary>
        SmcLimitStatus killSwitchMask
        {
            // Built from cachedParameters, not the form. Each channel whose saved alternate use is
            // KillSwitch adds its own limit status bit. updateButtonsAndSpeedBox uses the result
            // to withhold Resume while a kill switch is active.
            get
            {
                SmcLimitStatus mask = SmcLimitStatus.none;
                foreach (ChannelSettingsControl c in channelSettingsControls)
                {
                    if (SmcChannelUtil.getChannelSettings(cachedParameters, c.channel).alternateUse == SmcChannelAlternateUse.KillSwitch)
                        mask |= SmcChannelUtil.limitStatusBit(c.channel);
                }
                return mask;
            }
        }

        /// <summary>
        /// Refreshes the device list, keeping the selected controller, and disconnects when the
        /// connected controller is gone.
        /// </summary>
        void OnDeviceChange()
        {
            try
            {
                // The list is compared with the current items by serial number, in order. An
                // unchanged list returns early, so the once-a-second poll does not reset the combo
                // box or the selection.
                List<DeviceListItem> list = Smc.getConnectedDevices();
                bool same = list.Count == deviceList.Items.Count - 1;
                for (int i = 0; same && i < list.Count; i++)
                    same = list[i].serialNumber == ((DeviceListItem)deviceList.Items[i + 1]).serialNumber;
                if (same) return;

                // The selected device is remembered by serial number, so it stays selected after
                // the list is rebuilt even if its position changed.
                string selected = deviceList.SelectedIndex > 0 ? ((DeviceListItem)deviceList.SelectedItem).serialNumber : null;
                updatingDeviceList = true;
                deviceList.Items.Clear();
                deviceList.Items.Add("Not connected");
                int index = 0;
                foreach (DeviceListItem item in list)
                {
                    deviceList.Items.Add(item);
                    if (item.serialNumber == selected) index = deviceList.Items.Count - 1;
                }
                deviceList.SelectedIndex = index;
                updatingDeviceList = false;

                // Index 0 after the rebuild means the selected device is gone. If the window still
                // holds it open, it disconnects and refreshes the form.
                if (index == 0 && device != null)
                {
                    disconnect();
                    updateFormFromDeviceAndRegistry();
                }
            }
            catch (Exception ex)
            {
                // The flag is cleared here too, so an error partway through the rebuild does not
                // leave the selection handler switched off.
                updatingDeviceList = false;
                displayException(ex, "There was an error updating the device list.");
            }
        }

        private void deviceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (updatingDeviceList) return;
            // Choosing the placeholder disconnects. When there was no device already, it returns
            // early so the form is left untouched.
            if (deviceList.SelectedIndex <= 0)
            {
                if (device == null) return;
                disconnect();
            }
            else
            {
                // connectToDevice adds the 1 back, so this reaches the selected item.
                connectToDevice(deviceList.SelectedIndex - 1);
            }

            // This also runs after a failed connect. device is then null, so the call just
            // reselects the placeholder.
            try
            {
                updateFormFromDeviceAndRegistry();
                selectAppropriateChannel();
            }
            catch (Exception ex)
            {
                // If reading settings fails, it disconnects and refreshes again, which puts the
                // list back on "Not connected".
                disconnect();
                updateFormFromDeviceAndRegistry();
                displayException(ex, "There was an error reading the settings from the device.");
            }
        }

        void disconnect()
        {
            // Once device is null, repeat calls do nothing.
            if (device != null) device.Dispose();
            device = null;
        }

        /// <summary>
        /// Fills the form from the connected device's settings; with no device it selects the
        /// list's first entry and disables Apply.
        /// </summary>
        void updateFormFromDeviceAndRegistry()
        {
            if (device == null)
            {
                updatingDeviceList = true;
                deviceList.SelectedIndex = 0;
                updatingDeviceList = false;
            }
            else
            {
                // Reads the device settings once, stores them for the status displays and fills
                // the form from them. The form then matches the device, so Apply is disabled just
                // after.
                cachedParameters = device.getSmcSettings();
                setSmcSettings(cachedParameters);
            }
            ApplyButton.Enabled = false;
        }

        /// <summary>
        /// Event handler for form edits. It enables Apply only for user changes, and only while a
        /// device is connected.
        /// </summary>
        void EnableApplyButton(object sender, EventArgs e)
        {
            if (!suppressEnableApplyButton && device != null)
                ApplyButton.Enabled = true;
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            applySettings();
        }

        /// <summary>
        /// Reads the form, lets fixSettings correct values and list warnings, shows them, then
        /// writes the settings to the device. It then reads the settings back, which refreshes
        /// cachedParameters and the form and disables Apply. It returns false on any error, so
        /// channelSettings_Learn resumes only after a successful apply.
        /// </summary>
        bool applySettings()
        {
            try
            {
                SmcSettings settings = getSmcSettings();
                List<string> warnings = new List<string>();
                Smc.fixSettings(settings, warnings, currentProductId);
                displaySettingWarnings(warnings, "There were problems with the settings:", "They were changed as described before being applied.");
                device.setSmcSettings(settings);
                updateFormFromDeviceAndRegistry();
                return true;
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error applying the settings.");
                return false;
            }
        }

        private void stopMotorButton_Click(object sender, EventArgs e)
        {
            try
            {
                device.stop();
                // After stopping, the manual speed bar is moved back to 0 to match.
                manualSpeedBar.Value = 0;
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error stopping the motor.");
            }
        }

        private void resumeButton_Click(object sender, EventArgs e)
        {
            try
            {
                device.resume();
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error resuming the motor.");
            }
        }

        private void manualSpeedBar_ValueChanged(object sender, EventArgs e)
        {
            // The bar can change while no device is connected, for example through the reset in
            // stopMotorButton_Click, so nothing is sent then.
            if (device == null) return;
            try
            {
                // The bar value is sent as the speed with no scaling.
                device.setSpeed((short)manualSpeedBar.Value);
            }
            catch (Exception ex)
            {
                displayException(ex, "There was an error setting the speed.");
            }
        }

        private void channelListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the control at the list box's index is visible. The order of
            // channelSettingsControls matches the order of the list box entries.
            for (int i = 0; i < channelSettingsControls.Count; i++)
                channelSettingsControls[i].Visible = i == channelListBox.SelectedIndex;
        }

        /// <summary>
        /// Each channel control is handed its own current settings again with the new input and
        /// mixing modes, so it updates what it shows for them.
        /// </summary>
        private void modeChanged(object sender, EventArgs e)
        {
            foreach (ChannelSettingsControl c in channelSettingsControls)
                c.setChannelSettings(c.getChannelSettings(), inputMode, mixingMode);
            EnableApplyButton(sender, e);
        }

        /// <summary>
        /// When limits are not asymmetric, each forward edit is copied onto the matching reverse
        /// box.
        /// </summary>
        private void forwardLimitChanged(object sender, EventArgs e)
        {
            if (!suppressMotorLimitEvents)
                updateReverseLimitControls();
            EnableApplyButton(sender, e);
        }

        private void motorAsymmetric_CheckedChanged(object sender, EventArgs e)
        {
            if (!suppressMotorLimitEvents)
                updateReverseLimitControls();
            EnableApplyButton(sender, e);
        }

        /// <summary>
        /// Without asymmetric limits the reverse limits follow the forward ones and can't be edited.
        /// </summary>
        void updateReverseLimitControls()
        {
            // Example: with asymmetric unchecked and a forward max speed of 2000, the reverse max
            // speed box is disabled and set to 2000.
            bool asymmetric = motorAsymmetric.Checked;
            maxSpeedReverse.Enabled = startingSpeedReverse.Enabled = maxAccelerationReverse.Enabled =
                maxDecelerationReverse.Enabled = brakeDurationReverse.Enabled = asymmetric;
            if (asymmetric) return;
            maxSpeedReverse.Value = maxSpeedForward.Value;
            startingSpeedReverse.Value = startingSpeedForward.Value;
            maxAccelerationReverse.Value = maxAccelerationForward.Value;
            maxDecelerationReverse.Value = maxDecelerationForward.Value;
            brakeDurationReverse.Value = brakeDurationForward.Value;
        }

        private void channelSettings_Learn(object sender, EventArgs e)
        {
            ChannelSettingsControl control = (ChannelSettingsControl)sender;
            // channelWizardForm is set for as long as the dialog is shown, so the status loop
            // feeds it readings and polls faster. The using block disposes the wizard afterwards.
            using (ChannelWizard wizard = channelWizardForm = new ChannelWizard(control.channel, inputMode, mixingMode, control.getChannelSettings()))
            {
                DialogResult result = wizard.ShowDialog(this);
                // Cleared as soon as the dialog closes, so updateStatus stops calling a wizard
                // that is about to be disposed.
                channelWizardForm = null;
                if (result != DialogResult.OK) return;

                control.setChannelSettings(wizard.newChannelSettings, inputMode, mixingMode);
                EnableApplyButton(sender, e);
                // Resume is sent only when the wizard asked for it and applySettings succeeded;
                // the && skips both the resume and its error when the apply failed.
                if (wizard.applyNewSettingsAndResume && applySettings())
                    resumeButton_Click(sender, e);
            }
        }

        private void resetErrorCountsButton_Click(object sender, EventArgs e)
        {
            // Called directly by connectToDevice as well as by the button.
            foreach (ErrorControl c in errorControls)
                c.Count = 0;
        }

        /// <summary>
        /// A speed out of 3200, as a percentage when the status tab shows standard units.
        /// </summary>
        string speedToString(short speed)
        {
            // In standard units the value comes from Smc.speedToPercentString; otherwise the raw
            // number is shown.
            return standardUnitsInStatusTab ? Smc.speedToPercentString(speed) : speed.ToString();
        }

        string startingSpeedToString(ushort startingSpeed)
        {
            // Starting speeds are unsigned but are shown with the same formatting as speeds.
            return speedToString((short)startingSpeed);
        }

        /// <summary>
        /// Highlights a motor limit that is affecting the motor now.
        /// </summary>
        void setHighlight(Control control, bool limited)
        {
            if (limited)
                highlightLimit(control);
            else
                hightlightOff(control);
        }

        /// <summary>
        /// These colour helpers are internal static, so other classes in this assembly can give
        /// their controls the same scheme: light red for stopping, orange for an active limit, pale
        /// yellow for a minor warning, and transparent for none.
        /// </summary>
        internal static void highlightStoppingMotor(Control control)
        {
            control.BackColor = Color.FromArgb(255, 140, 140);
        }

        internal static void highlightLimit(Control control)
        {
            control.BackColor = Color.FromArgb(255, 200, 90);
        }

        internal static void highlightMinor(Control control)
        {
            control.BackColor = Color.FromArgb(255, 255, 150);
        }

        internal static void hightlightOff(Control control)
        {
            control.BackColor = Color.Transparent;
        }

        internal static void displayException(string broadErrorSentence)
        {
            // Turns a plain sentence into an exception so it goes through the same message box.
            displayException(new Exception(broadErrorSentence));
        }

        internal static void displayException(Exception exception, string broadErrorSentence)
        {
            // The broad sentence becomes the outer exception and the original becomes its inner
            // one, so the box shows the sentence first and then the details.
            displayException(new Exception(broadErrorSentence, exception));
        }

        /// <summary>
        /// Shows the exception's message followed by those of its inner exceptions.
        /// </summary>
        internal static void displayException(Exception exception)
        {
            // Joins every message down the InnerException chain with two spaces. The trailing
            // spaces are trimmed. For example: "There was an error setting the speed.  <device
            // message>".
            string message = "";
            for (; exception != null; exception = exception.InnerException)
                message += exception.Message + "  ";
            MessageBox.Show(message.Trim(), title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        void warning(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        bool confirm(string message, string title)
        {
            // Only Yes counts as consent; No or closing the box gives false.
            return MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        void displaySettingWarnings(List<string> warnings, string header, string footer)
        {
            // With an empty list no box appears, so callers can always pass their warnings list.
            if (warnings.Count == 0) return;
            string message = header + "\n";
            foreach (string w in warnings)
                message += "- " + w + "\n";
            warning(message + footer, "Settings warning");
        }
    }
}
