/*
 * Delegate signature taking a source byte, an int pgn and payload bytes, returning bool.
 */
namespace J1939Frames
{
    internal delegate bool DataHandler(byte source, int pgn, byte[] data);
}
