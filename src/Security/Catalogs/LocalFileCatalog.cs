/*
 * Stores a compact catalog in a single file, named catalog.bin by default, inside a directory
 * named after the label. The constructor creates that directory. OpenStream opens or creates the
 * file for each load or save, and CloseStream closes it again.
 */
namespace Security.Catalogs
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Common;
using global::Serialization.BER;
using Security.Serialization;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Diagnostics;

internal class LocalFileCatalog : CompactCatalog
{
    public const string DefaultFileName = "catalog.bin";

    public LocalFileCatalog(string location, string label, string filename = null)
    {
        // For example, location /data and label main give the directory /data/main and the file
        // /data/main/catalog.bin.
        _containerpath = Path.Combine(location, label);
        filename = filename ?? DefaultFileName;
        Directory.CreateDirectory(_containerpath);
        _filepath = Path.Combine(_containerpath, filename);
    }

    private readonly string _containerpath;
    private readonly string _filepath;
    private FileStream _openstream;

    protected override bool ShowVerbose { get { return base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(LocalFileCatalogTraceFlag)); } }
    protected bool ShowFileAccess { get { return ClassTrace.IsTraceEnabled(typeof(LocalFileCatalogOpenCloseTraceFlag)); } }

    public override string ToString()
    {
        return "LocalFileCatalog(" + _filepath + ")";
    }

    protected override Stream OpenStream(bool writing)
    {
        // OpenOrCreate creates a missing file as empty, and an empty file loads as an empty
        // catalog. Without writing, the file is opened read-only.
        _openstream = File.Open(_filepath, FileMode.OpenOrCreate, writing ? FileAccess.ReadWrite : FileAccess.Read);
        if (_openstream.Length > 0)
        {
            MemoryStream ms = new MemoryStream();
            _openstream.CopyTo(ms);
            _openstream.Position = 0;
            ms.Position = 0;
        }
        return _openstream;
    }

    protected override void CloseStream()
    {
        // The stream is rewound so the SHA-256 digest covers the whole file before it is closed
        // and _openstream is cleared.
        _openstream.Position = 0;
        byte[] after = SHA256.Create().ComputeHash(_openstream);
        _openstream.Close();
        _openstream = null;
    }
}
}//EOF
