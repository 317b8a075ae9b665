/*
 * Drives ASTokenGen end to end against the astokengen program built beside the test assembly. Each
 * test sets a generator path and then either an encryption key or a conf file before it generates,
 * reads back and validates tokens. Instances built with the same key, user, direction and paths
 * accept each other's tokens. Failures show up as a null token, a false validity result or the
 * string "Invalid" rather than as exceptions.
 */
using System;
using System.IO;
using norbenor.tokengen;
using Xunit;

namespace norbenor.tokengen.Tests
{
    /// <summary>
    /// Drives the library as a caller does, with the stand-in generator (stubs/astokengen) that the
    /// build copies beside the tests. One class, so the tests that swap Console.Out run alone.
    /// </summary>
    public class ASTokenGenTests
    {
        /// <summary>
        /// The generator binary is looked up in the test assembly's own output directory.
        /// </summary>
        private static readonly string Generator = Path.Combine(AppContext.BaseDirectory, "astokengen");
        private const string Key = "s3cret-key";

        /// <summary>
        /// Builds an instance with the shared key and the generator path, so tokens made by one
        /// such instance validate on another with the same user, direction and paths.
        /// </summary>
        private static ASTokenGen WithKey(string user, Direction direction, string path)
        {
            ASTokenGen tokenGen = new ASTokenGen(user, path, direction);
            tokenGen.AsTokenGenPath = Generator;
            tokenGen.EncryptionKey = Key;
            return tokenGen;
        }

        /// <summary>
        /// Lists the files in the system temp directory that carry the library's temp-file prefix.
        /// </summary>
        private static string[] LibraryTempFiles()
        {
            return Directory.GetFiles(Path.GetTempPath(), "norbenor-tokengenlib3.1-*");
        }

        [Fact]
        public void GeneratesATokenWithAKey()
        {
            string[] tempFilesBefore = LibraryTempFiles();
            ASTokenGen tokenGen = WithKey("alice", Direction.DOWNLOAD, "/srv/a.txt");
            tokenGen.EncryptionType = EncryptionType.AES256;
            tokenGen.LifeSeconds = 600;
            tokenGen.addTransferPath("/srv/b.txt");
            DateTime before = DateTime.Now;

            ASToken token = tokenGen.generateASToken();

            Assert.DoesNotContain(" ", token.TokenString);
            Assert.Equal("alice", token.User);
            Assert.Same(Direction.DOWNLOAD, token.Direction);
            Assert.Equal(2, token.NumberOfPaths);
            // The window runs from 600 seconds after the start, less a minute of slack, up to 600
            // seconds after generation.
            Assert.InRange(token.ExpirationTime.Value, before.AddSeconds(540), DateTime.Now.AddSeconds(600));
            // The same list before and after means generation left no temp file behind.
            Assert.Equal(tempFilesBefore, LibraryTempFiles());
            Assert.True(tokenGen.isTokenValid(token));
            // The generator derives the AES key from the type and authenticates the type along
            // with the paths, so checking an AES-256 token as AES-128 must fail.
            tokenGen.EncryptionType = EncryptionType.AES128;
            Assert.False(tokenGen.isTokenValid(token));
            // A key containing '&' must still yield a token whose details read back.
            tokenGen.EncryptionKey = "salt&pepper";
            Assert.Equal("alice", tokenGen.getTokenDetails(tokenGen.generateASToken().TokenString).User);
        }

        [Fact]
        public void GeneratesATokenFromTheServersConf()
        {
            string conf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "server.conf");
            // The conf gives bob a key, the AES-192 type and a 60-second life, nested where the
            // generator searches user, name and token elements.
            File.WriteAllText(conf, "<CONF><aaa><realms><realm><users><user><name>bob</name><authorization><token>"
                + "<encryption_type>AES-192</encryption_type><encryption_key>k</encryption_key><life_seconds>60</life_seconds>"
                + "</token></authorization></user></users></realm></realms></aaa></CONF>");
            ASTokenGen tokenGen = new ASTokenGen("bob", "/srv/a.txt", Direction.UPLOAD);
            tokenGen.AsTokenGenPath = Generator;
            // With neither a key nor a conf path set, no token is expected for bob.
            Assert.Null(tokenGen.generateASToken());

            tokenGen.NorbenorConfFilePath = conf;
            ASToken token = tokenGen.generateASToken();

            Assert.Equal("bob", token.User);
            // When the key comes from a conf, the token is expected to carry no expiration time.
            Assert.Null(token.ExpirationTime);
            Assert.True(tokenGen.isTokenValid(token));
            ASTokenGen defaultConf = new ASTokenGen("xfer", "/srv/a.txt", Direction.DOWNLOAD);
            defaultConf.AsTokenGenPath = Generator;
            // With no conf path set, the generator falls back to norbenor.conf in its own
            // directory, which is expected to serve xfer.
            Assert.NotNull(defaultConf.generateASToken());
        }

        [Fact]
        public void ReadsATokensDetails()
        {
            ASTokenGen tokenGen = WithKey("alice", Direction.DOWNLOAD, "/srv/a.txt");
            tokenGen.addTransferPath("/srv/b.txt");
            ASToken token = tokenGen.generateASToken();

            ASToken details = tokenGen.getTokenDetails(token.TokenString);

            Assert.Equal("alice", details.User);
            Assert.Same(Direction.DOWNLOAD, details.Direction);
            Assert.Equal(2, details.NumberOfPaths);
            // The generator prints the expiry only to the minute, so the details may read up to
            // one minute earlier than the token's own time.
            Assert.InRange(details.ExpirationTime.Value, token.ExpirationTime.Value.AddMinutes(-1), token.ExpirationTime.Value);
            ASTokenGen upload = WithKey("alice", Direction.UPLOAD, "/srv/a.txt");
            Assert.Same(Direction.UPLOAD, upload.getTokenDetails(upload.generateASToken().TokenString).Direction);

            ASTokenGen noKey = new ASTokenGen("alice", "/srv/a.txt", Direction.UPLOAD);
            noKey.AsTokenGenPath = Generator;
            // Without a key the generator prints only the path count and the paths, so user and
            // expiry are expected to stay null.
            ASToken pathsOnly = noKey.getTokenDetails(token.TokenString);
            Assert.Equal(2, pathsOnly.NumberOfPaths);
            Assert.Null(pathsOnly.User);
            Assert.Null(pathsOnly.ExpirationTime);

            noKey.EncryptionKey = "wrong";
            // A wrong key makes the AES-GCM open throw inside the generator, which exits with
            // status 1, and the library is expected to return null.
            Assert.Null(noKey.getTokenDetails(token.TokenString));
            Assert.Null(tokenGen.getTokenDetails(""));
            Assert.Null(tokenGen.getTokenDetails(token.TokenString + " x"));
        }

        [Fact]
        public void ChecksAToken()
        {
            ASTokenGen tokenGen = WithKey("alice", Direction.UPLOAD, "/srv/a.txt");
            ASToken token = tokenGen.generateASToken();
            // Swaps the sixth-from-last character between 'A' and 'B'. That character lies near
            // the end of the base64 sealed part, so the decoded bytes change and the
            // authentication check fails.
            string edited = token.TokenString.Substring(0, token.TokenString.Length - 6)
                + (token.TokenString[token.TokenString.Length - 6] == 'A' ? 'B' : 'A') + token.TokenString.Substring(token.TokenString.Length - 5);
            ASTokenGen otherKey = WithKey("alice", Direction.UPLOAD, "/srv/a.txt");
            otherKey.EncryptionKey = "another key";
            ASTokenGen brief = WithKey("alice", Direction.UPLOAD, "/srv/a.txt");
            // A zero lifetime puts the expiry at the current second, and the generator rejects any
            // token whose expiry is at or before the current time.
            brief.LifeSeconds = 0;

            Assert.True(tokenGen.isTokenValid(token));
            Assert.True(tokenGen.isTokenValid(token.TokenString));
            // The generator checks user, direction and the exact path list separately, so a change
            // to any one of them invalidates the token.
            Assert.False(WithKey("bob", Direction.UPLOAD, "/srv/a.txt").isTokenValid(token));
            Assert.False(WithKey("alice", Direction.DOWNLOAD, "/srv/a.txt").isTokenValid(token));
            Assert.False(WithKey("alice", Direction.UPLOAD, "/srv/b.txt").isTokenValid(token));
            Assert.False(otherKey.isTokenValid(token));
            Assert.False(tokenGen.isTokenValid(edited));
            Assert.False(brief.isTokenValid(brief.generateASToken()));
            Assert.False(tokenGen.isTokenValid(""));
            // Trailing text after the token must make validation false, not pass unnoticed.
            Assert.False(tokenGen.isTokenValid(token.TokenString + " x"));
        }

        [Fact]
        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        public void DetectsTheVersionAndRefusesAnOldGenerator()
        {
            string oldGenerator = Path.Combine(Directory.CreateTempSubdirectory().FullName, "old-astokengen");
            // The script prints a version one build below the one the generator reports, which the
            // library must refuse to use.
            File.WriteAllText(oldGenerator, "#!/bin/sh\necho astokengen version 3.1.0.65397\n");
            File.SetUnixFileMode(oldGenerator, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            ASTokenGen tokenGen = WithKey("alice", Direction.UPLOAD, "/srv/a.txt");
            Assert.Equal("3.1.0.65398", tokenGen.getAsTokenGenVersion());

            tokenGen.AsTokenGenPath = oldGenerator;

            Assert.Equal("3.1.0.65397", tokenGen.getAsTokenGenVersion());
            // Against the older generator, both generating and reading details are expected to
            // return null.
            Assert.Null(tokenGen.generateASToken());
            Assert.Null(tokenGen.getTokenDetails("token"));
            tokenGen.AsTokenGenPath = "/nonexistent/astokengen";
            Assert.Equal("0.0.0.0", tokenGen.getAsTokenGenVersion());
        }

        [Fact]
        public void LogsToTheConsoleWithTheKeyMasked()
        {
            string logDirectory = Directory.CreateTempSubdirectory().FullName;
            ASTokenGen tokenGen = WithKey("alice", Direction.UPLOAD, "/srv/a.txt");
            tokenGen.Logging = true;
            tokenGen.LoggingDirectory = logDirectory;
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            // Console.Out is swapped to capture the library's log lines, and the finally block
            // restores it so later output is not lost.
            Console.SetOut(console);
            try
            {
                tokenGen.getTokenDetails(tokenGen.generateASToken().TokenString);
            }
            finally
            {
                Console.SetOut(original);
            }

            Assert.StartsWith("LOG: ", console.ToString());
            // The key passed to the generator must appear masked as "****" in the logged command
            // line.
            Assert.Contains("-k ****", console.ToString());
            Assert.DoesNotContain(Key, console.ToString());
            // The generator writes astokengen.log in the logging directory, using its own
            // description of the action.
            Assert.Contains("generate upload token for alice", File.ReadAllText(Path.Combine(logDirectory, "astokengen.log")));
        }

        [Fact]
        public void KeepsTheOlderSurfaceWorking()
        {
            ASTokenGen tokenGen = new ASTokenGen();
            tokenGen.AsTokenGenPath = Generator;
            tokenGen.Username = "xfer";
            tokenGen.Download = true;
            // The older surface takes several paths as one comma-separated string.
            tokenGen.TransferPath = "/srv/a.txt,/srv/b.txt";

            string token = tokenGen.generateToken();

            Assert.Equal("/srv/a.txt,/srv/b.txt", tokenGen.getTransferPaths());
            Assert.Equal(2, tokenGen.getTokenDetails(token).NumberOfPaths);
            Assert.True(tokenGen.isTokenValid(token));
            tokenGen.Download = false;
            // Download = false turns the check into an upload check, which no longer matches the
            // download token.
            Assert.False(tokenGen.isTokenValid(token));
            tokenGen.TransferPath = null;
            // Without a transfer path, or without a user, generateToken is expected to return
            // "Invalid".
            Assert.Equal("Invalid", tokenGen.generateToken());
            ASTokenGen noUser = new ASTokenGen();
            noUser.AsTokenGenPath = Generator;
            noUser.TransferPath = "/srv/a.txt";
            Assert.Equal("Invalid", noUser.generateToken());
        }

        [Fact]
        public void RefusesOrIgnoresSettingMistakes()
        {
            ASTokenGen typed = new ASTokenGen("xfer", "/srv/a.txt", Direction.UPLOAD);
            typed.AsTokenGenPath = Generator;
            Assert.NotNull(typed.generateASToken());
            typed.EncryptionType = EncryptionType.AES128;
            // Setting only an encryption type, with no key, is expected to stop generation.
            Assert.Null(typed.generateASToken());
            ASTokenGen timed = new ASTokenGen("xfer", "/srv/a.txt", Direction.UPLOAD);
            timed.AsTokenGenPath = Generator;
            timed.LifeSeconds = 600;
            // Likewise, a lifetime without a key is expected to yield no token.
            Assert.Null(timed.generateASToken());

            ASTokenGen ignoring = WithKey("alice", Direction.DOWNLOAD, "/srv/a.txt");
            ignoring.LifeSeconds = 600;
            // The negative lifetime is expected to be ignored, leaving the 600 set just before.
            ignoring.LifeSeconds = -5;
            // A null direction, an empty user and an empty generator path are expected to be
            // ignored, keeping the earlier values.
            ignoring.Direction = null;
            ignoring.Username = "";
            ignoring.AsTokenGenPath = "";
            DateTime before = DateTime.Now;
            ASToken token = ignoring.generateASToken();
            Assert.Equal("alice", token.User);
            Assert.Same(Direction.DOWNLOAD, token.Direction);
            Assert.InRange(token.ExpirationTime.Value, before.AddSeconds(540), DateTime.Now.AddSeconds(600));
        }

        [Fact]
        public void OrdersVersionsPartByPart()
        {
            ASTokenGen tokenGen = new ASTokenGen("alice", "/srv/a.txt", Direction.UPLOAD);
            Assert.True(tokenGen.versionStringToVersionLong("3.2.0.0") > tokenGen.versionStringToVersionLong("3.1.0.65398"));
            // Parts are compared as numbers, so 10 ranks above 9.
            Assert.True(tokenGen.versionStringToVersionLong("10.0.0.0") > tokenGen.versionStringToVersionLong("9.9.9.9"));
            Assert.Equal(tokenGen.versionStringToVersionLong("3.1.0.0"), tokenGen.versionStringToVersionLong("3.1"));
        }
    }
}
