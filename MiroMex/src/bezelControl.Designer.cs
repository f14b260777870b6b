using System;
namespace MiroMex
{
    partial class bezelControl : System.Windows.Forms.UserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox imgStep;
        public System.Windows.Forms.Timer timerBezel;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.imgStep = new System.Windows.Forms.PictureBox();
            this.timerBezel = new System.Windows.Forms.Timer(this.components);

            ((System.ComponentModel.ISupportInitialize)(this.imgStep)).BeginInit();
            this.SuspendLayout();
            // 
            // imgStep
            // 
            this.imgStep.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imgStep.Location = new System.Drawing.Point(0, 0);
            this.imgStep.Name = "imgStep";
            this.imgStep.Size = new System.Drawing.Size(16, 16);
            this.imgStep.TabIndex = 0;
            this.imgStep.TabStop = false;

            // 
            // bezelControl
            // 
            this.timerBezel.Tick += new System.EventHandler(this.timerBezel_Tick);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.imgStep);
            this.Name = "bezelControl";
            this.Size = new System.Drawing.Size(16, 16);
            ((System.ComponentModel.ISupportInitialize)(this.imgStep)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

    }
}
