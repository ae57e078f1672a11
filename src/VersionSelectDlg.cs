/*
 * A selection dialog fills its combo box on load from TSVersion.SupportedSourceVersions, newest
 * first, and preselects the top entry. The designer code lays out the combo box, a label and three
 * buttons, whose texts are resource keys replaced when the application context translates the form
 * on Load. Next is the accept button and Cancel is the cancel button, so Enter and Escape trigger
 * them.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace MigrationTool
{
    /// <summary>
    /// Simple form showing a combo box of the supported versions to
    /// select the soutce version.
    /// </summary>
    public class VersionSelectDlg : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Default do-nothing constructor.
        /// </summary>
        public VersionSelectDlg()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        #region Form Event Handlers

        /// <summary>
        /// Loads the compatibale versions into the combo box.
        /// </summary>
        private void VersionSelectDlg_Load(object sender, System.EventArgs e)
        {
            var versions = TSVersion.SupportedSourceVersions;

            // The application context exits before showing this form when the list is empty; this
            // guard also keeps SelectedIndex = 0 from throwing on an empty combo box.
            if (versions.Count > 0) // we only open this dlg if we have supported versions.
            {
                this.VersionsCombo.BeginUpdate();
                // Sort uses TSVersion.CompareTo and Reverse puts the highest version first, e.g.
                // 16.0, 4.5, 19.0 becomes 19.0, 16.0, 4.5; both change the shared static list
                // itself.
                versions.Sort();
                versions.Reverse();
                foreach( var version in versions )
                {
                    this.VersionsCombo.Items.Add(version);
                }
                this.VersionsCombo.EndUpdate();
                // Index 0 is the newest version, which becomes the default read by Next.
                this.VersionsCombo.SelectedIndex = 0;
            }
        }

        #endregion
        #region Dialog auto-generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Public so the application context can read the selected item and attach its handlers to
        /// the buttons.
        /// </summary>
        public System.Windows.Forms.ComboBox VersionsCombo;
        private System.Windows.Forms.Label versionsComboLabel;

        public System.Windows.Forms.Button NextButton;
		public System.Windows.Forms.Button cancelButton;
		public System.Windows.Forms.Button mHelpButton;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.VersionsCombo = new System.Windows.Forms.ComboBox();
			this.versionsComboLabel = new System.Windows.Forms.Label();
			this.NextButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.mHelpButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// VersionsCombo
			// 
			this.VersionsCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.VersionsCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.VersionsCombo.FormattingEnabled = true;
			this.VersionsCombo.Location = new System.Drawing.Point(193, 33);
			this.VersionsCombo.Name = "VersionsCombo";
			this.VersionsCombo.Size = new System.Drawing.Size(160, 21);
			this.VersionsCombo.TabIndex = 0;
			// 
			// versionsComboLabel
			// 
			this.versionsComboLabel.AutoSize = true;
			this.versionsComboLabel.Location = new System.Drawing.Point(12, 36);
			this.versionsComboLabel.Name = "versionsComboLabel";
			this.versionsComboLabel.Size = new System.Drawing.Size(139, 13);
			this.versionsComboLabel.TabIndex = 1;
			this.versionsComboLabel.Text = "VER_SEL_COMBO_LABEL";
			// 
			// NextButton
			// 
			this.NextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.NextButton.Location = new System.Drawing.Point(193, 89);
			this.NextButton.Name = "NextButton";
			this.NextButton.Size = new System.Drawing.Size(75, 23);
			this.NextButton.TabIndex = 2;
			this.NextButton.Text = "NEXT_BTN_LABEL";
			this.NextButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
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
            this.mHelpButton.TabIndex = 7;
			this.mHelpButton.Text = "HELP";
			this.mHelpButton.UseVisualStyleBackColor = true;
			// 
			// VersionSelectDlg
			// 
			this.AcceptButton = this.NextButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(363, 124);
			this.Controls.Add(this.mHelpButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.NextButton);
			this.Controls.Add(this.versionsComboLabel);
			this.Controls.Add(this.VersionsCombo);
			this.MinimumSize = new System.Drawing.Size(337, 162);
			this.Name = "VersionSelectDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MIGRATION_TOOL_TITLE";
			this.Load += new System.EventHandler(this.VersionSelectDlg_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
        #endregion
        #endregion
    }
}
