/*
 * Holds a byte array that callers can read or replace.
 */
namespace SceneHost;

internal interface IByteStore
{
    byte[] GetData();

    void SetData(byte[] data);
}
