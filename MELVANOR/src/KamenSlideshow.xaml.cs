using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for KamenSlideshow.xaml
    /// </summary>
    public partial class KamenSlideshow : Window, IComponentConnector
    {
        // Temp directory in the user's TEMP directory that holds the extracted resource files
        protected internal string TempDirectory;

        /// <summary>
        /// Interval is 3450 ms. System.Timers.Timer raises Elapsed on a thread-pool thread, so its
        /// handlers must marshal UI work to the dispatcher.
        /// </summary>
        private Timer photoTimer = new Timer(3450);
        private MediaPlayer mediaPlayer = new MediaPlayer();
        private List<BitmapImage> Thumbnails = new List<BitmapImage>();

        public KamenSlideshow()
        {
            this.InitializeComponent();
            photoTimer.Elapsed += new ElapsedEventHandler(photoTimer_Elapsed);
            mediaPlayer.MediaEnded += new EventHandler(mediaPlayer_MediaEnded);

            // Initialize the initial picture to the Kamen Kicker Thumbnail
            Thumbnails.Add(new BitmapImage(new Uri("Images/Kamen Kicker.jpg", UriKind.Relative)));
            // Tag holds the index into Thumbnails of the image on screen. Every navigation method
            // sets Source and Tag together so that they stay in step.
            this.CurrentImage.Source = Thumbnails[0];
            this.CurrentImage.Tag = 0;

            // Add the other thumbnails to the Thumbnails list to display
            string[] files = GetResourceNames("kamen");
            // Index 0 is always the fixed first image. Images from the "kamen" resource folder
            // follow from index 1, in the order the resource reader lists them.
            for (int i = 0; i < files.Length; ++i)
            {
                Thumbnails.Add(new BitmapImage(new Uri("kamen/" + files[i], UriKind.Relative)));
            }

            // The audio is played from a file copy in the temp directory rather than straight from
            // the embedded resource.
            mediaPlayer.Open(this.WriteResourceFileToTemp(new Uri("Audio/Over-The-Rainbow.mp3", UriKind.Relative)));
            mediaPlayer.Play();
            photoTimer.Start();
        }

        #region Public and Private Methods

        /// <summary>
        /// Return a Uri to the dynamically updated "temp" file
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        protected internal Uri WriteResourceFileToTemp(Uri uri) {
            try {
                // The directory is created on first use under a random name and reused for every
                // later file.
                if (String.IsNullOrEmpty(TempDirectory)) {
                    this.TempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Directory.CreateDirectory(this.TempDirectory);
                }
                
                // Only the file name of the URI is kept, so resources with the same name in
                // different folders map to one temp file. An existing file is reused as it is.
                var tempPath = Path.Combine(this.TempDirectory, Path.GetFileName(uri.ToString()));
                if (!File.Exists(tempPath)) {
                    using (Stream stream = Application.GetResourceStream(uri).Stream)
                    using (var fileStream = File.Create(tempPath)) {
                        stream.CopyTo(fileStream);
                    }
                }
                
                var newUri = new Uri(tempPath, UriKind.Absolute);
                return newUri;
            } catch (Exception) {
                // Any failure, such as a missing resource or an I/O error, returns null instead of
                // throwing.
                return null;
            }
        }

        /// <summary>
        /// Access the current Dispatcher and invoke the delegate. Allows access to update the UI from the thread that
        /// started the UI operation.  Note that this is a synchronous call.
        /// </summary>
        /// <param name="a"></param>
        public static void UiInvoke(Action a) => Application.Current.Dispatcher.Invoke(a, new object[0]);

        /// <summary>
        /// This runs on a thread-pool thread. The synchronous Invoke blocks it until the image has
        /// changed on the UI thread.
        /// </summary>
        private void photoTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Updating the UI on an alternative thread. Call UiInvoke to update the UI.
            UiInvoke(() => AdvanceImage());
        }

        private void BtnClick(object sender, RoutedEventArgs e)
        {
            var clicked = (RadioButton)sender;
            
            // Stop the timer so that the image doesn't automatically advance while people are clicking the previous/next buttons
            photoTimer.Stop();
            
            // A tag of 0 means previous and any other value means next.
            if (Convert.ToByte(clicked.Tag) == 0)
            {
                PreviousImage();
            } else
            {
                AdvanceImage();
            }
            
            // Restarting the timer gives the chosen image a full interval before auto-advance.
            photoTimer.Start();

        }

        private void PreviousImage()
        {
            // Wraps at the start. With 5 images, stepping back from index 0 shows index 4.
            if(Convert.ToInt16(this.CurrentImage.Tag) > 0)
            {
                CurrentImage.Source = Thumbnails[Convert.ToInt16(this.CurrentImage.Tag) - 1];
                CurrentImage.Tag = Convert.ToInt16(this.CurrentImage.Tag) - 1;
            } else
            {
                CurrentImage.Source = Thumbnails[Thumbnails.Count - 1];
                CurrentImage.Tag = Thumbnails.Count - 1;
            }
        }

        private void AdvanceImage()
        {
            // Wraps at the end. With 5 images, advancing from index 4 shows index 0.
            if (Convert.ToInt16(this.CurrentImage.Tag) < Thumbnails.Count - 1)
            {
                CurrentImage.Source = Thumbnails[Convert.ToInt16(this.CurrentImage.Tag) + 1];
                CurrentImage.Tag = Convert.ToInt16(this.CurrentImage.Tag) + 1;
            }
            else
            {
                CurrentImage.Source = Thumbnails[0];
                CurrentImage.Tag = 0;
            } 
        }

        private void mediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            // When the music ends, the slideshow stops on the first image. Only a button click
            // starts the timer again.
            photoTimer.Stop();
            UiInvoke(() => {
                CurrentImage.Source = Thumbnails[0];
                CurrentImage.Tag = 0;
            });
        }

        public static string[] GetResourceNames(String folder)
        {
            // WPF stores g.resources keys in lower case with '/' separators. For example, "kamen"
            // becomes "kamen/", and the key "kamen/a.jpg" yields "a.jpg".
            folder = folder.ToLower() + "/";
            // Resources are read from the assembly that called this method.
            Assembly MyAssembly = Assembly.GetCallingAssembly();
            string toFind = MyAssembly.GetName().Name + ".g.resources";
            System.IO.Stream MyFileStream = MyAssembly.GetManifestResourceStream(toFind);
            // Disposing the reader closes the resource stream too.
            using (System.Resources.ResourceReader resourceReader = new ResourceReader(MyFileStream))
            {
                var resourceNames = from p in resourceReader.OfType<DictionaryEntry>()
                                    let key = (string)p.Key
                                    where key.StartsWith(folder)
                                    select key.Substring(folder.Length);
                return resourceNames.ToArray();
            }
        }

        public void Dispose()
        {
            // Cleanup runs only if a temp directory was created. Errors are swallowed so that
            // closing never throws. It runs from Window_Closing, where the window is already
            // closing; the player is closed so that it lets go of the audio file.
            if (this.TempDirectory != null)
            {
                try
                {
                    mediaPlayer.Close();
                    var files = Directory.GetFiles(this.TempDirectory);
                    foreach (var f in files)
                        File.Delete(f);
                    Directory.Delete(this.TempDirectory, recursive: true);
                }
                catch (Exception)
                {
                    // Suppress errors
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Playback stops first so that no Elapsed callback changes the image during cleanup.
            photoTimer.Stop();
            mediaPlayer.Stop();
            this.Dispose();
        }

        #endregion
    }
}
