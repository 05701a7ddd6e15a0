// STAND-IN: this file stands in for Windows' credential vault (Windows.Security.Credentials.PasswordVault and
// PasswordCredential), which can't be had here. It keeps the credentials of the current user in a file under the
// user's application-data folder (Garvovex/PasswordVault/credentials), so they last between runs; one line a
// credential: resource, user name and password, each Base64-encoded, separated by tabs. Only the members the SDK
// calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Windows.Security.Credentials
{
    public sealed class PasswordCredential
    {
        public PasswordCredential(string resource, string userName, string password)
        {
            Resource = resource;
            UserName = userName;
            Password = password;
        }

        public string Resource { get; }

        public string UserName { get; }

        public string Password { get; }
    }

    public sealed class PasswordVault
    {
        static readonly object FileLock = new object();

        readonly string storePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvovex", "PasswordVault", "credentials");

        /// <summary>Every credential stored for the resource; empty when there is none.</summary>
        public IReadOnlyList<PasswordCredential> FindAllByResource(string resource)
        {
            return Load().Where(c => c.Resource == resource).ToList();
        }

        /// <summary>The credential of the resource and user; throws when there is none.</summary>
        public PasswordCredential Retrieve(string resource, string userName)
        {
            var credential = Load().FirstOrDefault(c => c.Resource == resource && c.UserName == userName);
            if (credential == null)
            {
                throw new KeyNotFoundException($"No credential for resource '{resource}' and user '{userName}'");
            }
            return credential;
        }

        /// <summary>Stores the credential, replacing the one of the same resource and user.</summary>
        public void Add(PasswordCredential credential)
        {
            lock (FileLock)
            {
                var credentials = Load().Where(c => c.Resource != credential.Resource || c.UserName != credential.UserName).ToList();
                credentials.Add(credential);
                Directory.CreateDirectory(Path.GetDirectoryName(storePath));
                File.WriteAllLines(storePath, credentials.Select(c => string.Join("\t", Encode(c.Resource), Encode(c.UserName), Encode(c.Password))));
            }
        }

        List<PasswordCredential> Load()
        {
            lock (FileLock)
            {
                if (!File.Exists(storePath))
                {
                    return new List<PasswordCredential>();
                }
                return File.ReadAllLines(storePath)
                    .Select(line => line.Split('\t'))
                    .Where(parts => parts.Length == 3)
                    .Select(parts => new PasswordCredential(Decode(parts[0]), Decode(parts[1]), Decode(parts[2])))
                    .ToList();
            }
        }

        static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

        static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
