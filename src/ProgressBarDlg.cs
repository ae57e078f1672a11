/*
 * A designer-built dialog with a label, a progress bar and Help, Back and Cancel buttons, laid out
 * by InitializeComponent, which the constructor runs. The controls are public fields and no event
 * handlers are attached here, so the caller must set any text or progress and handle the button
 * clicks.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace MigrationTool
{
    /// <summary>
    /// Simple form showing the progress of building the file lists and
    /// checksums of the source version.
    /// </summary>
    public class ProgressBarDlg : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Default do-nothing constructor.
        /// </summary>
        public ProgressBarDlg()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        #region Dialog auto-generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit Dispose. The null check is needed
            // because InitializeComponent never assigns components.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Its range is fixed at 0 to 100, so Value works as a percentage: 25 of 100 files done
        /// gives 25. A value outside the range throws ArgumentOutOfRangeException.
        /// </summary>
        public System.Windows.Forms.ProgressBar progressBar;
        public System.Windows.Forms.Label mProgressBarLabel;

        public System.Windows.Forms.Button backButton;
        public System.Windows.Forms.Button cancelButton;
        public System.Windows.Forms.Button mHelpButton;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.mProgressBarLabel = new System.Windows.Forms.Label();
            this.backButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.mHelpButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mProgressBarLabel
            // 
            this.mProgressBarLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mProgressBarLabel.Location = new System.Drawing.Point(12, 12);
            this.mProgressBarLabel.Name = "mProgressBarLabel";
            this.mProgressBarLabel.Size = new System.Drawing.Size(339, 30);
            this.mProgressBarLabel.TabIndex = 0;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(12, 45);
            this.progressBar.Minimum = 0;
            this.progressBar.Maximum = 100;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(339, 23);
            this.progressBar.TabIndex = 1;
            // 
            // backButton
            // 
            this.backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.backButton.Location = new System.Drawing.Point(193, 89);
            this.backButton.Name = "backButton";
            this.backButton.Size = new System.Drawing.Size(75, 23);
            this.backButton.TabIndex = 2;
            this.backButton.Text = "BACK_BTN_LABEL";
            this.backButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(278, 89);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "CANCEL_BTN_LABEL";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // mHelpButton
            // 
            this.mHelpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mHelpButton.Location = new System.Drawing.Point(12, 89);
            this.mHelpButton.Name = "mHelpButton";
            this.mHelpButton.Size = new System.Drawing.Size(75, 23);
            this.mHelpButton.TabIndex = 4;
            this.mHelpButton.Text = "HELP";
            this.mHelpButton.UseVisualStyleBackColor = true;
            // 
            // ProgressBarDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(363, 124);
            this.Controls.Add(this.mHelpButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.backButton);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.mProgressBarLabel);
            this.MinimumSize = new System.Drawing.Size(337, 162);
            this.Name = "ProgressBarDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MIGRATION_TOOL_TITLE";
            this.ResumeLayout(false);

        }
        #endregion
        #endregion
    }
}
