/*
 * An animated indicator: the constructor loads eight bezel frames and four step images from
 * embedded resources, each tick of timerBezel advances currentBezel through 1 to 8 and sets the
 * matching frame as the control's background, and setStep shows one step image over it or hides
 * it. This class never starts the timer, so the animation runs only once a caller enables the
 * public timerBezel.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;



namespace MiroMex
{
    public partial class bezelControl : UserControl
    {
        /// <summary>
        /// The constructor sets this to 1, but the background stays unset until the first tick,
        /// which moves it to 2, so bezel1 first appears only after the cycle wraps.
        /// </summary>
        public int currentBezel;
        public int currentStep;

        private Bitmap bezel1;
        private Bitmap bezel2;
        private Bitmap bezel3;
        private Bitmap bezel4;
        private Bitmap bezel5;
        private Bitmap bezel6;
        private Bitmap bezel7;
        private Bitmap bezel8;

        private Bitmap step1;
        private Bitmap step2;
        private Bitmap step3;
        private Bitmap step4;

        public bezelControl()
        {
            InitializeComponent();
            // Each resource name must match an embedded resource; otherwise the stream is null and
            // the Bitmap constructor throws, failing construction.
            System.Reflection.Assembly oAsm = System.Reflection.Assembly.GetExecutingAssembly();

            currentBezel = 1;
            bezel1 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel1.png"));
            bezel2 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel2.png"));
            bezel3 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel3.png"));
            bezel4 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel4.png"));
            bezel5 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel5.png"));
            bezel6 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel6.png"));
            bezel7 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel7.png"));
            bezel8 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.bezel8.png"));
            step1 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.step1.png"));
            step2 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.step2.png"));
            step3 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.step3.png"));
            step4 = new Bitmap(oAsm.GetManifestResourceStream("MiroMex.step4.png"));
        }

        /// <summary>
        /// Step 0 hides the image. Values 1 to 4 show the matching picture. Any other value leaves
        /// the image visible with its previous picture, though currentStep still records the new
        /// value.
        /// </summary>
        public void setStep(int step)
        {
            currentStep = step;
            if (step == 0)
            {
                imgStep.Visible = false;
            }
            else
            {
                imgStep.Visible = true;
            }

            switch (step)
            {
                case 1: imgStep.Image = step1; break;
                case 2: imgStep.Image = step2; break;
                case 3: imgStep.Image = step3; break;
                case 4: imgStep.Image = step4; break;
            }
        }

        private void timerBezel_Tick(object sender, EventArgs e)
        {
            // The value is incremented before the check, so ticks run 2, 3, …, 8, 1, 2. A value
            // set from outside above 8 resets to 1, while zero or a negative value skips every
            // case and keeps the old background until it climbs back into range.
            this.currentBezel = this.currentBezel + 1;
            if (this.currentBezel > 8)
            {
                this.currentBezel = 1;
            }
            switch (this.currentBezel)
            {
                case 1: this.BackgroundImage = bezel1; break;
                case 2: this.BackgroundImage = bezel2; break;
                case 3: this.BackgroundImage = bezel3; break;
                case 4: this.BackgroundImage = bezel4; break;
                case 5: this.BackgroundImage = bezel5; break;
                case 6: this.BackgroundImage = bezel6; break;
                case 7: this.BackgroundImage = bezel7; break;
                case 8: this.BackgroundImage = bezel8; break;
            }
        }
    }
}
