using System;
using System.IO;
using System.Windows.Media;

namespace ThymeApp
{
    /// <summary>
    /// One user link: typing Keyword opens Url, where [PAR] stands for the rest of the input
    /// (e.g. keyword "g", url "https://www.google.com/search?q=[PAR]").
    /// </summary>
    [Serializable]
    public class ReactionOpenURLData : IObservableItem
    {
        private string _keyword;
        private string _url;
        // Images are not saved with the list; SetIcon loads them again.
        [NonSerialized]
        private ImageSource _icon;

        public string Keyword
        {
            get { return _keyword; }
            set { if (_keyword != value) { _keyword = value; OnPropertyChanged(nameof(Keyword)); } }
        }

        public string Url
        {
            get { return _url; }
            set { if (_url != value) { _url = value; OnPropertyChanged(nameof(Url)); } }
        }

        /// <summary>
        /// The image set by SetIcon, or null when the keyword has none.
        /// </summary>
        public ImageSource Icon => _icon;

        public ReactionOpenURLData()
        {
        }

        public ReactionOpenURLData(string keyword, string url)
        {
            _keyword = keyword;
            _url = url;
        }

        /// <summary>
        /// Loads "&lt;keyword&gt;.png" from the reaction's global image folder, when there is one.
        /// </summary>
        public void SetIcon(ReactionOpenURL reaction)
        {
            _icon = null;
            if (!string.IsNullOrWhiteSpace(Keyword) && File.Exists(Path.Combine(Thyme.Resources.GlobalImagesPath, reaction.InternalName, Keyword + ".png")))
            {
                _icon = Thyme.Images.GetReactionImage(reaction, Keyword);
            }
        }
    }
}
