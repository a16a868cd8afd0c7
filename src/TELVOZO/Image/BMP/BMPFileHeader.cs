using UnityEngine;

namespace TELVOZO.Image.BMP
{
    /// <summary>
    /// bitmap file header
    /// </summary>
    public struct BMPFileHeader
    {
        /// <summary>
        /// magic number, always 'B' 'M'
        /// </summary>
        public ushort magic;
        /// <summary>
        /// size of the file
        /// </summary>
        public uint filesize;
        /// <summary>
        /// reserved, always 0
        /// </summary>
        public uint reserved;
        /// <summary>
        /// offset to start of image data in bytes
        /// </summary>
        public uint offset;
    }
}
