namespace ClassLibrarySD
{
public class ImageFormats
    {
        /// <summary>
        /// Members take implicit values 0 to 7 in declaration order, so reordering changes their
        /// numbers.
        /// </summary>
        public enum ImageType
        {
            MONO1,             // MONO1  image                        1 Bit/pixel
	        GRAY4,	           // MONO4  image                        2 Bit/pixel
	        GRAY8,	           // MONO8  image                        8 Bit/pixel
	        BAYER_GRBG,        // BAYER_GRBG  image array             8 Bit/pixel
	        BAYER_GBRG,        // BAYER_GBRG  image array             8 Bit/pixel
	        BAYER_RGGB,        // BAYER_RGGB  image array             8 Bit/pixel
	        BAYER_BGGR,        // BAYER_BGGR  image array             8 Bit/pixel
	        COLOR_RGB32        // RGB  image array                    32 Bit/pixel
        };

        public ImageType format;
        public bool quadModeEnabled;
        /// <summary>
        /// format defaults to MONO1 and quadModeEnabled to false.
        /// </summary>
        public ImageFormats() { }
        public int getBitsPerPixel() { return 8; }
    };
}
