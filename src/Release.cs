/*
 * Plain data classes for a release manifest envelope, a release with its file list, stored
 * per-file stamps and an update run's outcome. JavaScriptSerializer works only with public
 * members, so the internal members Envelope, Digest and IsDefault stay out of any JSON these types
 * pass through.
 */
using System;
using System.Collections.Generic;

namespace Supper
{
    public sealed class SignedEnvelope
    {
        public string manifest { get; set; }
        public string signature { get; set; }
    }

    public sealed class Release
    {
        public int schema { get; set; }
        public string product { get; set; }
        public long release { get; set; }
        public List<ReleaseFile> files { get; set; }

        internal byte[] Envelope;
        internal string Digest;
    }

    public sealed class ReleaseFile
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        /// <summary>
        /// True only for the System.cfg entry under Bin64 or Bin, compared ignoring case, so
        /// "BIN/system.cfg" matches but "Data/System.cfg" or a backslash path does not.
        /// </summary>
        internal bool IsDefault { get { return path.Equals("Bin64/System.cfg", StringComparison.OrdinalIgnoreCase)
                                            || path.Equals("Bin/System.cfg", StringComparison.OrdinalIgnoreCase); } }
    }

    public sealed class FileStamp
    {
        public string sha256 { get; set; }
        public long lastWrite { get; set; }
    }

    internal sealed class UpdateResult
    {
        public long Release;
        public int  ReplacedFiles;
        public long TransferredBytes;
        public bool LaunchApplyHelper;
        public bool Offline;
    }
}
