namespace BrineZo.App.Services;

/// <summary>Reads a file's Authenticode signature; null when the file carries none.</summary>
public interface ISignatureReader
{
    SignatureInfo? Read(string path);
}
