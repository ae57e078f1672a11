// Stand-in for NI's NationalInstruments.TestStand.TSUtils library (TestStand images and help):
// TSImages gives blank placeholder images; TSHelpManager stands in for TestStand's help viewer.
using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.TSUtils
{
    /// <summary>
    /// The image list of the TestStand tools, with blank placeholder images.
    /// </summary>
    public static class TSImages
    {
        private static readonly string[] sImageKeys = { "ni_folder.ico", "ni_folder_opened.ico", "ni_blank.ico" };

        public static ImageList ImageList { get; private set; }

        public static void Initialize(Engine engine)
        {
            ImageList = new ImageList();
            ImageList.ImageSize = new Size(16, 16);
            foreach (string key in sImageKeys)
            {
                ImageList.Images.Add(key, new Bitmap(16, 16));
            }
        }
    }

    /// <summary>
    /// Stand-in for TestStand's help viewer: shows which topic was asked for.
    /// </summary>
    public static class TSHelpManager
    {
        public static void DisplayHelpTopic(Engine engine, int topicId)
        {
            MessageBox.Show("TestStand help topic " + topicId, "TestStand Help");
        }
    }
}
