/*
 * Reads the cookie and start count left by an older storage layout in isolated storage. The
 * constructor opens the store tied to this assembly's public key under a fixed strong name, trying
 * versions 3.0, 2.0 and 1.0 in turn. Each reader looks up a file named after the app id and pulls
 * one attribute out of it by text search, inside SafeExpr with a default of null or 0.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Policy;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Storage
{
    internal class V1Storage
    {
        private readonly string _appId;
        private readonly IsolatedStorageFile _storage;

        public V1Storage(string appId)
        {
            _appId = appId;
            // The first version whose store opens is used; if none opens, _storage is null and
            // ReadFile returns null.
            _storage = TryGetIsolatedStorage(3)
                       ?? TryGetIsolatedStorage(2)
                       ?? TryGetIsolatedStorage(1);
        }

        public string ReadCookie()
        {
            return CodeUtil.SafeExpr(() =>
                {
                    var filename = string.Format("storage_{0}_policy.bin", _appId);
                    var cookie = ReadXmlAttribute(filename, "cookie");
                    return cookie;
                }, null);
        }

        public int ReadStartCount()
        {
            return CodeUtil.SafeExpr(() =>
                {
                    var filename = string.Format("storage_{0}_statistics.bin", _appId);
                    var str = ReadXmlAttribute(filename, "startCount");
                    var startCount = ParserUtil.ParseInt(str, 0);
                    return startCount;
                }, 0);
        }

        private string ReadXmlAttribute(string filename, string attrName)
        {
            var xml = ReadFile(filename);

            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            // Matched as plain text, not parsed as XML: for startCount="12" the value returned is
            // 12, read up to the next quote.
            var att = attrName + "=\"";

            var start = xml.IndexOf(att, StringComparison.Ordinal);
            if (start <= 0) 
            {
                return null;
            }
            start += att.Length;
            var end = xml.IndexOf("\"", start, StringComparison.Ordinal);

            var retval = xml.Substring(start, end - start);

            return retval;
        }

        private string ReadFile(string filename)
        {
            if (_storage == null)
            {
                return null;
            }

            // FileMode.Open requires the file to exist; both readers run this inside SafeExpr with
            // a default value.
            using (var isoreader = new IsolatedStorageFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, _storage))
            {
                using (var reader = new StreamReader(isoreader))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private IsolatedStorageFile TryGetIsolatedStorage(int majorVersion)
        {
            return CodeUtil.SafeExpr(() =>
            {
                var publicKey = Assembly.GetAssembly((GetType()))
                .GetName()
                .GetPublicKey();

                // Combines this assembly's public key with a fixed name and the requested major
                // version, so each version identifies its own store.
                var strong = new StrongName(
                    new StrongNamePublicKeyBlob(publicKey), "DALRORO.Analytics.Monitor", new Version(majorVersion, 0));

                var evidence = new Evidence();
                evidence.AddHost(strong);
                
                // User and Assembly scope select the per-user store identified by the evidence
                // built above; no domain evidence is given.
                return IsolatedStorageFile.GetStore(
                    IsolatedStorageScope.User | IsolatedStorageScope.Assembly,
                    null,
                    null,
                    evidence,
                    typeof(System.Security.Policy.StrongName));
            }, null);
        }
    }
}
