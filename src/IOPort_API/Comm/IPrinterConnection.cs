namespace IOPort_API.Comm
{
    /// <summary>
    /// The port to the board; the library's caller opens it and hands it to TELTAREX_init.
    /// </summary>
    public interface IPrinterConnection
    {
        void Write(byte[] buffer);

        void Write(byte[] buffer, int offset, int count);

        /// <summary>
        /// Returns the count of bytes read, at most count.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);
    }
}
