/*
 * Wraps a StreamWriter that writes BOM-less UTF-8 lines to a newly created or truncated file.
 * FileShare.ReadWrite lets other readers open it while it is being written.
 */
using System;
using System.IO;
using System.Text;

namespace Celeste.Mod.CameraSim;

internal sealed class JsonlRunWriter : IDisposable {
    private readonly StreamWriter writer;

    public JsonlRunWriter(string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        writer = new StreamWriter(stream, new UTF8Encoding(false));
    }

    public void WriteLine(string line) {
        writer.WriteLine(line);
    }

    public void Flush() {
        writer.Flush();
    }

    /// <summary>
    /// Disposing the StreamWriter flushes it and closes the underlying file stream.
    /// </summary>
    public void Dispose() {
        writer.Dispose();
    }
}
