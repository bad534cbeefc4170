using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Etier.IconHelper
{
    /// <summary>
    /// Keeps file icons in an ImageList, one per file type, read through IconReader.
    /// </summary>
    public class IconListManager
    {
        private ImageList imageList;
        private IconReader.IconSize iconSize;
        // Extension to image index, so files of the same type share one icon
        private Dictionary<string, int> extensionList = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public IconListManager(ImageList imageList, IconReader.IconSize iconSize)
        {
            this.imageList = imageList;
            this.iconSize = iconSize;
        }

        /// <summary>
        /// Adds the icon of the file's type to the ImageList once and returns its index.
        /// </summary>
        public int AddFileIcon(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            int index;
            if (!extensionList.TryGetValue(extension, out index))
            {
                index = imageList.Images.Count;
                imageList.Images.Add(IconReader.GetFileIcon(filePath, iconSize, false));
                extensionList.Add(extension, index);
            }
            return index;
        }
    }
}
