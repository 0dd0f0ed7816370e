namespace CalvoRia.Tar
{
    /// <summary>
    /// This class provides static constants for the tar file format.
    /// </summary>
    internal class TarConstants
    {
        /// <summary>
        /// The length of the name field in a header buffer.
        /// </summary>
        internal const int NAMELEN = 100;

        /// <summary>
        /// The name for the GNU Tar longlink file (used for long file names)
        /// </summary>
        internal const string GNU_LONGLINK = "././@LongLink";

        /// <summary>
        /// LF_GNUTYPE_LONGNAME is a meta-header used to indicate that the next member
        /// has a long name 
        /// </summary>
        internal const byte LF_GNUTYPE_LONGNAME = 76;

        public TarConstants()
        {
        }

        /// <summary>
        /// Header field widths in bytes. Each value is a fixed-width field in the header block.
        /// </summary>
        protected   int MODELEN    = 8;
        protected   int UIDLEN     = 8;
        protected   int GIDLEN     = 8;
        protected   int CHKSUMLEN  = 8;
        protected int SIZELEN  = 12;
        protected long MAXSIZE  = 0x1FFFFFFFFL; 
        protected   int MAGICLEN   = 8;
        protected int MODTIMELEN = 12;
        protected int UNAMELEN    = 32;
        protected int GNAMELEN    = 32;
        protected int DEVLEN      = 8 ;
        /// <summary>
        /// Type flags are ASCII digit characters, so LF_NORMAL is the byte 48, not 0.
        /// </summary>
        protected byte LF_NORMAL    = (byte)'0';
        protected byte LF_LINK      = (byte)'1';
        protected byte LF_SYMLINK   = (byte)'2';
        protected byte LF_CHR       = (byte)'3';
        protected byte LF_BLK       = (byte)'4';
        protected byte LF_DIR       = (byte)'5';
        protected string TMAGIC      = "ustar";
        /// <summary>
        /// The GNU magic keeps two trailing spaces, 7 characters against 5 for the plain form.
        /// Comparisons must keep those spaces.
        /// </summary>
        protected string GNU_TMAGIC  = "ustar  ";
    }
}
