/*
 * Shows progress while the results database is converted on a thread-pool thread, and sets the
 * process exit code from the outcome. Load queues Run, which drives ResultsDB_Converter and passes
 * this form in as its logger. The logger methods marshal onto the UI thread with Invoke, which
 * blocks the worker until the control is updated. Until Run sets _conversionCompleted, each close
 * attempt only asks whether to cancel and sets _cancelRequested, which the worker sees at its next
 * element progress call. Run ends by closing the form itself.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using EARfit5.Database;

namespace EARfit5.ConvertSDFToNoSQL
{
    public class MainForm : Form, IAmConverterLogger
    {
        private Label lblStage;
        private Label lblStageProgress;
        private ProgressBar pbConversionStage;
        private Button btnCancel;
        private ProgressBar pbStageElement;
        private Label lblTotalProgress;

        private bool _conversionCompleted;
        /// <summary>
        /// Set once a cancel is confirmed; the conversion thread stops at its next progress report.
        /// </summary>
        private volatile bool _cancelRequested;
        private void InitializeComponent()
        {
            this.lblStage = new System.Windows.Forms.Label();
            this.lblStageProgress = new System.Windows.Forms.Label();
            this.pbConversionStage = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pbStageElement = new System.Windows.Forms.ProgressBar();
            this.lblTotalProgress = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblStage
            // 
            this.lblStage.Location = new System.Drawing.Point(6, 10);
            this.lblStage.Margin = new System.Windows.Forms.Padding(3, 0, 3, 20);
            this.lblStage.Name = "lblStage";
            this.lblStage.Size = new System.Drawing.Size(359, 22);
            this.lblStage.TabIndex = 0;
            this.lblStage.Text = "Stage:";
            this.lblStage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblStageProgress
            // 
            this.lblStageProgress.Location = new System.Drawing.Point(6, 42);
            this.lblStageProgress.Name = "lblStageProgress";
            this.lblStageProgress.Size = new System.Drawing.Size(135, 23);
            this.lblStageProgress.TabIndex = 2;
            this.lblStageProgress.Text = "Progress:";
            // 
            // pbConversionStage
            // 
            this.pbConversionStage.Location = new System.Drawing.Point(130, 77);
            this.pbConversionStage.Name = "pbConversionStage";
            this.pbConversionStage.Size = new System.Drawing.Size(343, 23);
            this.pbConversionStage.TabIndex = 3;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(396, 120);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(77, 48);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // pbStageElement
            // 
            this.pbStageElement.Location = new System.Drawing.Point(130, 42);
            this.pbStageElement.Name = "pbStageElement";
            this.pbStageElement.Size = new System.Drawing.Size(343, 23);
            this.pbStageElement.TabIndex = 5;
            // 
            // lblTotalProgress
            // 
            this.lblTotalProgress.Location = new System.Drawing.Point(6, 77);
            this.lblTotalProgress.Name = "lblTotalProgress";
            this.lblTotalProgress.Size = new System.Drawing.Size(122, 23);
            this.lblTotalProgress.TabIndex = 6;
            this.lblTotalProgress.Text = "Conversion Progress:";
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(494, 200);
            this.Controls.Add(this.lblTotalProgress);
            this.Controls.Add(this.pbStageElement);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pbConversionStage);
            this.Controls.Add(this.lblStageProgress);
            this.Controls.Add(this.lblStage);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Convert EARfit Database";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public MainForm()
        {
            InitializeComponent();
            // Called on the UI thread before the form is shown and before Run is queued.
            LanguageDB.Instance.GetLanguagesVersion();
            ProductsDB.Instance.GetProductsVersion();
        }

        private void Run(object state)
        {
            _conversionCompleted = false;
            try
            {

                SetBaseDirectoryText (BaseDB.BaseDatabaseDirectory);

                string status = "\r\n Converting Results...";
                SetStageStatusText(status, 0);
                ResultsDB_Converter resultsConverter = new ResultsDB_Converter();

                bool retCode = resultsConverter.ConvertResultsDatabase(this);

                if (!retCode)
                {
                    status = "\r\n Results SDF conversion failed!";
                    SetStageStatusText(status);
                }

                // Exit codes: 0 when the converter returns true, 3 when it returns false after a
                // cancel was confirmed, and -2 for any other false return. The catch below sets 2.
                Environment.ExitCode = retCode ? 0 : _cancelRequested ? 3 : -2;
            }
            catch (Exception ex)
            {
                SetStageStatusText("Conversion failed: " + ex.Message, 0);
                Environment.ExitCode = 2;
            }

            // Must be set before closing, otherwise FormClosing would ask the cancel question
            // again and refuse to close.
            _conversionCompleted = true;
            CloseApplication();
        }

        #region Thread Safe Callbacks

        delegate void VoidDelegate();
        private void CloseApplication()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidDelegate(CloseApplication));
                return;
            }
            this.Close();
        }

        delegate void VoidDelegateWithString(string text);
        private void SetBaseDirectoryText(string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidDelegateWithString(SetBaseDirectoryText), text);
                return;
            }

            // The window title becomes the translated caption followed by the database directory.
            this.Text = LanguageDB.Instance.GetValue("Converting E-A-Rfit™ database") + ": " + text;
        }

        delegate void VoidDelegateWithStringAndInt (string text, int count);
        public void SetStageStatusText(string message, int count=0)
        {
            if (this.lblStage.InvokeRequired)
            {
                this.lblStage.Invoke(new VoidDelegateWithStringAndInt (SetStageStatusText), message, count);
                return;
            }

            this.lblStage.Text = message;
            // count defaults to 0, so a status message given without a count also empties the
            // stage bar. ProgressBar throws if the value lies outside Minimum..Maximum.
            this.pbConversionStage.Value = count;

        }


        delegate void VoidDelegateWithRanges(int min, int max);
        public void SetStageProgressLimits(int min, int max)
        {
            if (this.pbConversionStage.InvokeRequired)
            {
                this.pbConversionStage.Invoke(new VoidDelegateWithRanges(SetStageProgressLimits), min, max);
                return;
            }

            this.pbConversionStage.Minimum = min;
            this.pbConversionStage.Maximum = max;
            
            // Restarts the bar at its new minimum, keeping Value inside the new range.
            this.pbConversionStage.Value = min;
            
        }

        public void SetElementProgressLimits(int min, int max)
        {
            // The cancel check sits only on the worker-thread branch, so
            // OperationCanceledException is raised on the conversion thread and unwinds the
            // converter rather than the UI.
            if (this.pbStageElement.InvokeRequired)
            {
                // A confirmed cancel stops the conversion before its next stage.
                if (_cancelRequested)
                    throw new OperationCanceledException();
                this.pbStageElement.Invoke(new VoidDelegateWithRanges(SetElementProgressLimits), min, max);
                return;
            }

            this.pbStageElement.Minimum = min;
            this.pbStageElement.Maximum = max;

            this.pbStageElement.Value = min;

        }

        delegate void VoidDelegateWithInt(int count);

        public void SetStageElementProgress(int count)
        {
            if (this.pbStageElement.InvokeRequired)
            {
                // A confirmed cancel stops the conversion before its next row.
                if (_cancelRequested)
                    throw new OperationCanceledException();
                this.pbStageElement.Invoke(new VoidDelegateWithInt(SetStageElementProgress), count);
                return;
            }

            // count must lie within the limits last set by SetElementProgressLimits.
            this.pbStageElement.Value = count;

        }
        #endregion
        private bool RequestClosing()
        {
            // Once the conversion has finished, closing goes ahead without asking.
            if (_conversionCompleted) 
                return true;

            DialogResult result = MessageBox.Show(
                LanguageDB.Instance.GetValue("Do you wish to cancel the conversion?"),
                this.Text, MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                // The form stays open until the conversion thread has stopped, before the store
                // is replaced; Run then closes it, with exit code 3 for a user cancel.
                System.Console.WriteLine("User cancelled database conversion.");
                _cancelRequested = true;
            }
            // Returning false for either answer keeps the form open, so only Run's final close
            // succeeds while a conversion is running.
            return false; 
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // RequestClosing is true here only after completion; setting the flag again keeps the
            // FormClosing prompt from showing.
            if (RequestClosing())
            {
                _conversionCompleted = true;
                this.Close();
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            //start a thread
            System.Threading.ThreadPool.QueueUserWorkItem(Run);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Covers the title-bar close as well as Close calls from code.
            if (!RequestClosing())
                e.Cancel = true;
        }
    }
}
