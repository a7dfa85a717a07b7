/*
 * A window that lets the user pick a firmware file and a connected bootloader device, then uploads
 * the file on a worker thread while callbacks update the progress bar and status label. The device
 * list is refreshed on USB device-change messages when the platform supports notifications, and
 * otherwise by a one-second timer. The devices list is kept index-aligned with the combo box
 * items, so the selected index picks the device. Upload mode disables input and stops the timer; a
 * failure restores the controls, and a success closes the window after a one-second pause.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using Pololu.UsbWrapper;

namespace Pololu.UsbBootloader
{
    public partial class FirmwareUpgradeForm : Form
    {
        /// <summary>
        /// Supplies the current device list; called at start-up and on each refresh.
        /// </summary>
        public delegate List<DeviceListItem> DeviceEnumerator();
        /// <summary>
        /// Shared by the window caption and every message box.
        /// </summary>
        static string title = "Firmware Upgrade";

        /// <summary>
        /// Runs parallel to deviceBox.Items: entry i is the device shown as item i.
        /// </summary>
        readonly List<DeviceListItem> devices = new List<DeviceListItem>();
        readonly DeviceEnumerator getConnectedDevices;

        public FirmwareUpgradeForm(DeviceEnumerator getConnectedDevices)
        {
            this.getConnectedDevices = getConnectedDevices;

            InitializeComponent();
            this.Text = title;
        }

        private void FirmwareUpgradeForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // When notifications are supported, device changes arrive in WndProc and timer
                // stays null; otherwise the polling timer drives the refreshes.
                if (Usb.supportsNotify)
                {
                    Usb.notificationRegister(Bootloader.deviceInterfaceGuid, this.Handle);
                }
                else
                {
                    // Since we can't respond to device change events, we will need to
                    // frequently poll the device list.
                    timer = new System.Windows.Forms.Timer();
                    timer.Interval = 1000;
                    timer.Tick += linuxTimerTick;
                    timer.Start();
                }
            }
            catch (Exception exception)
            {
                // A registration failure is shown, but the list is still filled below.
                displayException(exception);
            }

            try
            {
                updateDeviceListContents();
                if (deviceBox.Items.Count > 0) deviceBox.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                displayException(exception, "There was an error while starting up.");
            }
        }

        /// <summary>
        /// Lets the caller preset the file path before the window is shown.
        /// </summary>
        public string fileName { get { return fileTextbox.Text; } set { fileTextbox.Text = value; } }

        /// <summary>
        /// Can be called from the worker thread; Invoke reruns it on the UI thread. Any exception
        /// is ignored.
        /// </summary>
        void closeForm()
        {
            try
            {
                if (this.InvokeRequired)
                    this.Invoke((VoidCallback)closeForm);
                else
                {
                    Close();
                    this.Dispose();
                }
            }
            catch { }
        }

        private delegate void SetStatusTextCallback(string text);
        void setStatusText(string text)
        {
            try
            {
                if (this.InvokeRequired)
                    this.Invoke(new SetStatusTextCallback(setStatusText), new object[] { text });
                else
                {
                    statusLabel.Text = text;
                    statusLabel.Visible = true;
                }
            }
            catch { }
        }

        private delegate void SetProgressCallback(int value, int maximum);
        /// <summary>
        /// The callback gives a count and a maximum. Maximum is set first so that the Value
        /// assignments fall within range.
        /// </summary>
        void setProgress(int progress, int maxProgress)
        {
            try
            {
                if (this.InvokeRequired)
                    this.Invoke(new SetProgressCallback(setProgress), new object[] { progress, maxProgress });
                else
                {
                    progressBar.Maximum = maxProgress;
                    // Below the maximum, the value is set one higher and then back. At the
                    // maximum, progress + 1 would exceed Maximum, which ProgressBar rejects with
                    // an exception, so that case sets the value once.
                    if (progress < maxProgress)
                    {
                        progressBar.Value = progress + 1;
                        progressBar.Value = progress;
                    }
                    else progressBar.Value = progress;
                }
            }
            catch { }
        }

        private void programButton_Click(object sender, EventArgs e)
        {
            // These checks run before the confirmation prompt, so empty input never starts an
            // upload.
            if (fileTextbox.Text.Trim() == "") { displayException("Please enter a filename."); return; }
            if (deviceBox.SelectedIndex < 0 || deviceBox.SelectedIndex >= devices.Count) { displayException("Please select a device."); return; }
            // Captured here on the UI thread; the worker thread uses these fields, not the combo
            // box and text box.
            deviceListItem = devices[deviceBox.SelectedIndex];
            uploadFileName = fileTextbox.Text.Trim();
            // Answering No returns before uploadMode, so the controls are left as they were.
            if (MessageBox.Show("This will completely erase your device's existing firmware and\nsettings before attempting to upload the selected file.\nAre you sure you want to proceed?",
                title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No) return;
            // Disables the controls and stops the polling timer before the thread starts, so
            // timer-driven refreshes don't run during the upload.
            uploadMode();
            try
            {
                uploadFileThread = new Thread(uploadFile);
                uploadFileThread.Start();
            }
            catch (Exception exception)
            {
                displayException(exception, "There was an error starting the worker thread.");
                // If the thread can't start, the controls are restored at once.
                userMode();
            }
        }

        /// <summary>
        /// Called on the UI thread by the click handler, whereas userMode can be called from either
        /// thread.
        /// </summary>
        void uploadMode()
        {
            browseButton.Enabled = false;
            fileTextbox.Enabled = false;
            programButton.Enabled = false;
            progressBar.Value = 0;
            progressBar.Visible = true;
            statusLabel.Visible = false;
            if (timer != null) timer.Stop();
        }

        /// <summary>
        /// Undoes uploadMode and restarts polling when a timer exists.
        /// </summary>
        void userMode()
        {
            try
            {
                if (this.InvokeRequired)
                    this.Invoke((VoidCallback)userMode);
                else
                {
                    browseButton.Enabled = true;
                    fileTextbox.Enabled = true;
                    programButton.Enabled = true;
                    progressBar.Visible = false;
                    statusLabel.Visible = false;
                    if (timer != null) timer.Start();
                }
            }
            catch { }
        }

        private delegate void VoidCallback();
        private Thread uploadFileThread;
        private System.Windows.Forms.Timer timer;
        private DeviceListItem deviceListItem;
        private string uploadFileName;
        /// <summary>
        /// Runs on the worker thread. setProgress and setStatusText move their updates onto the UI
        /// thread themselves.
        /// </summary>
        void uploadFile()
        {
            try
            {
                Bootloader.UploadFileCallbacks callbacks;
                callbacks.setProgress = setProgress;
                callbacks.setStatus = setStatusText;
                Bootloader.uploadFile(deviceListItem,
                    uploadFileName, callbacks);
            }
            catch (Exception exception)
            {
                displayException(exception);
                userMode();
                return;
            }

            // The pause leaves the final progress and status on screen before closeForm closes and
            // disposes the window.
            Thread.Sleep(1000);
            closeForm();
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // The .fmi filter is listed first, so it is the one initially selected.
            ofd.Filter = "Firmware image files (*.fmi)|*.fmi|All files (*.*)|*.*";
            ofd.RestoreDirectory = true;
            ofd.Title = "Select a firmware file to upload";

            if (ofd.ShowDialog() == DialogResult.OK)
                fileTextbox.Text = ofd.FileName;
        }

        protected override void WndProc(ref Message m)
        {
            // Device-change messages are handled here and then passed on to the base handler like
            // every other message.
            if (m.Msg == Usb.WM_DEVICECHANGE)
            {
                try
                {
                    OnDeviceChange();
                }
                catch(Exception exception)
                {
                    displayException(exception, "There was an error processing a device change event.");
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Handles the polling timer's ticks when notifications are unsupported.
        /// </summary>
        private void linuxTimerTick(object sender, EventArgs e)
        {
            OnDeviceChange();
        }

        /// <summary>
        /// Rebuilds the list and reselects the previously selected text if that device is still
        /// listed, otherwise the first item. Exceptions that reach the catch here are dropped.
        /// </summary>
        private void OnDeviceChange()
        {
            try
            {
                // Read before the refresh, because clearing the items resets the selection.
                string selectedText = deviceBox.Text;
                updateDeviceListContents();
                if (selectedText != "")
                {
                    // Restore the selected device if possible.
                    foreach (string text in deviceBox.Items)
                    {
                        if (text == selectedText)
                            deviceBox.SelectedItem = text;
                    }
                }
                if (deviceBox.SelectedIndex < 0 && deviceBox.Items.Count > 0)
                    deviceBox.SelectedIndex = 0;
            }
            catch(Exception)
            {
                return;
            }
        }

        private void updateDeviceListContents()
        {
            try
            {
                // Fetched before the lock is taken, so the enumerator runs outside it.
                List<DeviceListItem> newDevices = getConnectedDevices();
                // Both lists are cleared and refilled together, so each index in devices keeps
                // matching its combo box item.
                lock (devices)
                {
                    // We have to edit the existing deviceBox.Items list so the
                    // form is automatically updated.
                    devices.Clear();
                    deviceBox.Items.Clear();
                    foreach (DeviceListItem device in newDevices)
                    {
                        devices.Add(device);
                        deviceBox.Items.Add(device.text);
                    }
                }
            }
            catch (Exception exception)
            {
                displayException(exception, "Error getting the list of devices.");
            }
        }

        /// <summary>
        /// Walks the inner-exception chain from outer to inner, joining the messages with two
        /// spaces and adding the native error code for each Win32Exception. For example, "Error
        /// getting the list of devices." wrapping "Access denied." gives "Error getting the list of
        /// devices.  Access denied."
        /// </summary>
        private static string convertExceptionToString(Exception exception)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            do
            {
                sb.Append(exception.Message + "  ");
                if (exception is System.ComponentModel.Win32Exception)
                    sb.Append("Error code 0x" +
                        ((System.ComponentModel.Win32Exception)exception).NativeErrorCode.ToString("x") +
                        ".  ");
                exception = exception.InnerException;
            } while (exception != null);

            return sb.ToString().Trim();
        }

        void displayException(string broadErrorSentence)
        {
            displayException(new Exception(broadErrorSentence));
        }

        /// <summary>
        /// Wraps the cause in a general sentence, so that sentence is shown first.
        /// </summary>
        void displayException(Exception exception, string broadErrorSentence)
        {
            displayException(new Exception(broadErrorSentence, exception));
        }

        void displayException(Exception exception)
        {
            string message = convertExceptionToString(exception);
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
