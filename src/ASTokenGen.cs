using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// This library generates norbenor authorization tokens by calling the astokengen app.
///
/// <how to import library>
///
/// At the top of your file add:
/// using norbenor.tokengen;
///
/// <how to use the functions>
///
/// //Using the three paramater constructor
/// ASTokenGen tokenGen = new ASTokenGen("username","c:\windows", Direction.DOWNLOAD);
/// tokenGen.LifeSeconds = 600; //token life is 10 min
/// tokenGen.EncryptionKey = "pass"; //the same encryption key must be used when verifying a token
/// ASToken token = tokenGen.generateASToken();
/// Console.WriteLine(token);
///
/// //Using a mature library
/// ASTokenGen tokenGen = new ASTokenGen()
/// tokenGen.AsTokenGenPath = "C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe";
/// //optional;default: null(same as omitting this property);C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe
/// tokenGen.NorbenorConfFilePath = "c:/ascp_norbenor.conf";
/// tokenGen.addTransferPath("C:/windows");
/// tokenGen.addTransferPath("d:/download");
/// tokenGen.Username = "username";
/// tokenGen.Download = true;
/// ASToken token = tokenGen.generateASToken();
/// Console.WriteLine(token);
///
/// <set 'download'>
/// tokenGen.Download = true; for download token, tokenGen.Download = false; for upload token (which is default)
///
/// <set 'upload'> same as above but set .Download = false or don't bother changing the value because upload is default.
///
/// //set 'filepaths'
/// tokenGen.addTransferPath("C:/folder/file.txt");
/// tokenGen.addTransferPath("c:/target.txt");
///
/// <set 'user'>
/// tokenGen.Username = "username";
///
/// <set 'EncryptionType', default is AES-128>
/// tokenGen.EncryptionType = EncryptionType.AES256;
///
/// <set 'EncryptionKey', note this is a minimalist path so other settings not set would need to be specified>
/// tokenGen.EncryptionKey = "pass";
///
/// <set 'LifeSeconds'>
/// tokenGen.LifeSeconds = 600; for 10 min (default is 86400, 24 hours)
///
/// <set 'AsTokenGenPath'>
/// tokenGen.AsTokenGenPath = "C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe"; is the default
///
/// tokenGen.NorbenorConfFilePath = "c:/ascp_norbenor.conf";
///
/// <generate token and store the 'details'->(tokenString,user,direction,expirationDate(nullable, see note), number of paths specified)>
/// ASToken token = tokenGen.generateASToken();
/// Console.WriteLine(token);
///
/// <verify the token to retrieve its 'details'->(tokenString,user,direction,expirationDate(nullable, see note), number of paths specified)>
/// ASToken details = tokenGen.getTokenDetails(token.TokenString);
/// Console.WriteLine(token);
///
/// <check if the token is valid>
/// bool isValid = tokenGen.isTokenValid(token);
///
/// <turn logging on/off>
/// tokenGen.Logging=false turns logging off (which is default)
/// tokenGen.Logging=true turns logging on
///
/// <set logging directory>
/// tokenGen.LoggingDirectory = "."; this setting is default and logs to the current directory the consumer is running on
/// tokenGen.LoggingDirectory = "c:/astoken/"; this will log to c:/astoken
/// tokenGen.Logging=true this must be set to true to get log messages.
/// </summary>
namespace norbenor.tokengen
{
    /// <summary>
    /// Builds astokengen command lines and temporary input files, runs the executable, and parses
    /// what it prints. One instance keeps its settings and cached version across calls, so it is
    /// not meant for use from several threads at once.
    /// </summary>
    public class ASTokenGen
    {
        private static readonly string DEFAULT_TOKEN = "Invalid";
        private static readonly string MINIMUM_ASTOKENGEN_VERSION = "3.1.0.65398";
        private delegate void WriteToFile(StreamWriter file);
        private string _asTokenGenPath = @"C:\Program Files (x86)\Norbenor\Enterprise Server\bin\astokengen.exe";
        private string _norbenorConfFilePath = "";
        private EncryptionType _encryptionType;
        private string _loggingDirectory = ".";
        private Direction _direction = Direction.getDefault();
        private List<string> _paths = new List<string>();
        private string _username = "";
        private string _encryptionKey = "";
        /// <summary>
        /// -1 means "not set by the caller"; the setter rejects negatives, so -1 can only be the
        /// initial value. tokenGenCore uses it to tell whether a life was given without a key.
        /// </summary>
        private long _lifeSeconds = -1;
        private bool _logging;
        private List<string> _tempFiles = new List<string>();
        /// <summary>
        /// Cache for the version string, reset whenever AsTokenGenPath changes so each executable
        /// is queried only once.
        /// </summary>
        private string _detected_astokengen_version = null;


        /// <summary>
        /// Constructor that uses the bare minimum settings.
        /// Recommended that you ignore this and instead, use the three parameter constructor
        ///
        /// default 'encryptionType' is AES-128, to change specify paramater as such:<br />
        ///  .EncryptionType = EncryptionType.AES256;
        ///
        /// default 'loggingDirectory' is "." (which is the same location consumer is running) to change specify paramater as such:<br />
        ///  .LoggingDirectory = "c:/astoken/";// note: you must set .Logging = true to get a log
        ///
        /// default 'asTokenGenPath' is C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe to change specify paramater as such:<br />
        ///  .AsTokenGenPath = "C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe";
        ///
        /// default 'lifeSeconds' is 86400 (24 hours) to change specify paramater as such:<br />
        ///  .LifeSeconds = 600;
        /// </summary>
        [Obsolete("Use the three-parameter constructor instead, it expresses required settings")]
        public ASTokenGen()
        {
        }

        /// <summary>
        /// Constructor that uses the bare minimum settings.
        ///
        /// default encryptionType is AES-128, to change specify paramater as such:<br />
        /// Class = new ASTokenGen(username, firstPath, direction) then .EncryptionType = EncryptionType.AES256;
        ///
        /// default 'loggingDirectory' is "." (which is the same location consumer is running) to change specify paramater as such:<br />
        /// Class = new ASTokenGen(username, firstPath, direction) then .LoggingDirectory = "c:/astoken/";
        ///
        /// default 'asTokenGenPath' is C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe to change specify paramater as such:<br />
        /// Class = new ASTokenGen(username, firstPath, direction) then .AsTokenGenPath = "C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe";
        ///
        /// default 'lifeSeconds' is 86400 (24 hours) to change specify paramater as such:<br />
        /// Class = new ASTokenGen(username, firstPath, direction) then .LifeSeconds = 600;
        /// </summary>
        /// <param name="username">The username who can use the token</param>
        /// <param name="firstPath">The first file path used in the token for transfer</param>
        /// <param name="transferDirection">The transfer direction, can be Direction.UPLOAD or Direction.DOWNLOAD</param>
        public ASTokenGen(string username, string firstPath, Direction transferDirection)
        {
            // The properties are used rather than the fields, so blank or null arguments are
            // ignored with a warning instead of being stored.
            this.Username = username;
            this.addTransferPath(firstPath);
            this.Direction = transferDirection;
        }

        /// <summary>
        /// The path to the astokengen application. Defaults to:<br />
        /// C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe<br />
        /// if value is set to blank or null, this setting will remain what it was before<br />
        ///
        /// Using setter: .AsTokenGenPath = FilePath
        /// </summary>
        public string AsTokenGenPath
        {
            get
            {
                return this._asTokenGenPath;
            }
            set
            {
                if (this.isBlank(value))
                {
                    this.log("Warning: AsTokenGenPath set ignored, cannot set asTokenGenPath to blank or null.");
                    return;
                }
                // The cached version belongs to the old executable.
                this._detected_astokengen_version = null;
                this._asTokenGenPath = value;
            }
        }

        public string NorbenorConfFilePath
        {
            get
            {
                return this._norbenorConfFilePath;
            }
            set
            {
                this._norbenorConfFilePath = value;
            }
        }

        /// <summary>
        /// If false, sets the direction to Direction.UPLOAD<br />
        /// If true, sets the direction to Direction.DOWNLOAD<br />
        ///
        /// This setting is obsolete, use the constructor or set the direction property
        ///
        /// Using setter: .Download = true
        /// </summary>
        [Obsolete("use constructor to specify direction")]
        public bool Download
        {
            get
            {
               if(this.Direction == Direction.DOWNLOAD)
               {
                    return true;
               }
               return false;
            }
            set
            {
                if(value == true)
                {
                    this.Direction = Direction.DOWNLOAD;
                }
                else
                {
                    this.Direction = Direction.UPLOAD;
                }
            }
        }

        /// <summary>
        /// If null, direction will not be set, sets the direction Direction.UPLOAD or Direction.DOWNLOAD<br />
        /// Defaults to: Direction.UPLOAD<br />
        /// This setting is obsolete, use the constructor or set the direction property
        ///
        /// Using setter: .Direction = Direction.DOWNLOAD
        /// </summary>
        [Obsolete("use constructor to specify direction")]
        public Direction Direction
        {
            get
            {
                return this._direction;
            }
            set{
                // Direction has only two instances and a private constructor, so null is the only
                // invalid value.
                if(value == null)
                {
                    this.log("Warning: Direction set ignored, null direction was passed.");
                    return;
                }
                this._direction=value;
            }
        }

        /// <summary>
        /// Gets the transferPaths
        /// </summary>
        /// <returns>A csv string of all the transfer paths specified</returns>
        public string getTransferPaths()
        {
            string transferPath = "";
            foreach (string path in this._paths)
            {
                if (transferPath != "") { transferPath += ","; }
                transferPath += path;
            }
            return transferPath;
        }

        /// <summary>
        /// Resets then sets the transferPaths<br />
        /// Optionally can use .addTransferPath for each file path you want to add<br />
        ///
        /// This method is obsolete, use addTransferPath instead
        ///
        /// Using setter: .TransferPath = "File Path A.txt,File Path B.txt"
        /// </summary>
        [Obsolete("Use addTransferPath, or getTransferPaths instead")]
        public string TransferPath
        {
            get
            {
                return getTransferPaths();
            }
            set
            {
                this._paths.Clear();
                if (value == null)
                {
                    this.log("Warning: null transferPath passed to TransferPath set, transfer paths have been cleared");
                    return;
                }
                // A path that itself contains a comma cannot be expressed this way; empty pieces
                // such as those from "a,,b" are added as-is.
                foreach (string path in value.Split(','))
                {
                    this.addTransferPath(path);
                }
            }
        }

        /// <summary>
        /// Add a file path to the token<br />
        /// -if the file does not exist in upload direction, the token will be invalid but no error occurs<br />
        /// -if the file does not exist in download direction, the token will still be valid and no error occurs only when attempting to use the<br />
        /// token will contact norbenor and try to finds the file which will not be downloaded because it does not exist<br />
        /// (a correct generated token will still be returned)<br />
        ///
        /// Using add function: .addTransferPath("Source File Path.txt");
        /// </summary>
        /// <param name="transferPath">The path to file on disk</param>
        public void addTransferPath(string transferPath)
        {
            this._paths.Add(transferPath);
        }

        /// <summary>
        /// The username to provide a token.<br />
        /// This setting is obsolete, use the constructor or set the Username property
        ///
        /// Using setter: .Username = "username";
        ///
        /// </summary>
        [Obsolete("use constructor to specify username")]
        public string Username
        {
            get
            {
                return this._username;
            }
            set
            {
                if (this.isBlank(value))
                {
                    this.log("Warning: Null or empty username passed to setUsername, this will be ignored.");
                    return;
                }
                this._username = value;
            }
        }


        /// <summary>
        /// The encryption type used to encrypt the token using the encryption key<br />
        /// Defaults to: EncryptionType.AES128<br />
        ///
        /// Using setter: .EncryptionType = EncryptionType.AES256
        ///
        /// </summary>
        public EncryptionType EncryptionType
        {
            get
            {
                return this._encryptionType;
            }
            set
            {
                this._encryptionType = value;
            }
        }

        /// <summary>
        /// The encryption key used to encrypt the token<br />
        ///
        /// Using setter: .EncryptionKey = "pass";
        ///
        /// </summary>
        public string EncryptionKey
        {
            set
            {
                this._encryptionKey = value;
            }
        }

        /// <summary>
        /// see note on ASToken.ExpirationTime for information about how this setting works
        /// only works if .EncryptionKey is set or has been set
        ///
        /// The number of seconds the token is valid for.<br />
        /// Defaults to: 86400 (seconds) which is 24 hours<br />
        ///
        /// Using setter: .LifeSeconds = 600
        /// </summary>
        public long LifeSeconds
        {
            get
            {
                return this._lifeSeconds;
            }
            set
            {
                if (value < 0)
                {
                    this.log("Warning: setLifeSeconds ignored, Time must be non-negative");
                    return;
                }
                this._lifeSeconds = value;
            }
        }

        /// <summary>
        /// Turns the "not set" -1 into the 86400-second (24 hour) default.
        /// </summary>
        private long getLifeSecondsInternal()
        {
            if (this.LifeSeconds != -1) { return this.LifeSeconds; }
            else { return 86400; }
        }


        /// <summary>
        /// Turns logging on or off<br />
        /// The default setting is false (off)<br />
        ///
        /// Using setter: .Logging = true;
        ///
        /// </summary>
        public bool Logging
        {
            get
            {
                return this._logging;
            }
            set
            {
                this._logging = value;
            }
        }

        /// <summary>
        /// Sets the path to be used for logging if Logging is set to true<br />
        /// Default is to log to the "." directory or in other words, the same directory as the application<br />
        ///
        /// Using setter: .LoggingDirectory = "/astoken/";
        ///
        /// </summary>
        public string LoggingDirectory
        {
            get
            {
                return Path.GetFullPath(this._loggingDirectory);
            }
            set
            {
                this._loggingDirectory = value;
            }
        }

        /// <summary>
        /// Gets the version of the astokengen application, detected once per application path
        /// Returns "0.0.0.0" if the version could not be detected
        /// </summary>
        public string getAsTokenGenVersion()
        {
            if (this._detected_astokengen_version == null)
            {
                List<string> arguments = new List<string>();
                arguments.Add("-A");
                this.log("Attempting to get version...");
                // executeAsTokenGen returns null when the path is empty, but the setter never
                // allows that, so lines is not expected to be null here.
                List<string> lines = this.executeAsTokenGen(arguments,false);
                if(lines.Count>0)
                {
                    string version = lines[0];
                    string[] words = version.Split(' ');
                    // The version is taken as the last space-separated word of the first output
                    // line.
                    this._detected_astokengen_version =  words[words.Length - 1];
                    this.log("Astokengen version: " + this._detected_astokengen_version);
                }
                else
                {
                    this.log("Error: Unable to get version.");
                    // Chosen so that versionStringToVersionLong can still parse the value, and so
                    // it compares below any real minimum.
                    this._detected_astokengen_version = "0.0.0.0";//lowest parsable version
                }
            }
            return this._detected_astokengen_version;
        }

        /// <summary>
        /// Generates an authorization token with given settings<br />
        /// Method does not return details about token just the token. Can use getTokenDetails()<br />
        /// to get details if needed. It is dependent on the configured settings<br />
        ///
        /// Before doing this, THE DEFAULTS IN THE CONSTRUCTOR APPLY<br />
        ///
        /// default 'encryptionType' is AES-128, to change specify paramater as such:<br />
        /// .EncryptionType = EncryptionType.AES256;
        ///
        /// default 'loggingDirectory' is "." (which is the same location consumer is running) to change specify paramater as such:<br />
        /// .LoggingDirectory = "c:/astoken/";
        ///
        /// default 'asTokenGenPath' is C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe to change specify paramater as such:<br />
        /// .AsTokenGenPath = "C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe";
        ///
        /// default 'lifeSeconds' is 86400 (24 hours) to change specify paramater as such:<br />
        /// .LifeSeconds = 600;
        /// </summary>
        public ASToken generateASToken()
        {
            string token = this.tokenGenCore();
            if(token == null)
            {
                return null;
            }
            // An expiry is only reported when this library wrote the key and life into its own
            // config file. Otherwise the life comes from a conf file it does not read.
            long lifeSeconds = -1;
            if (this.isBlank(this._encryptionKey)) { this.log("Warning: encryptionKey is not set (therefore using norbenor.conf), ASToken.getExpirationTime() will return null"); }
            else { lifeSeconds = this.getLifeSecondsInternal(); }
            return new ASToken(this.Username, this.Direction, lifeSeconds, this._paths.Count, token);
        }

        /// <summary>
        /// Generates an authorization token with given settings<br />
        /// Method returns "Invalid" on failure or your token on success<br />
        /// Can use Class.getTokenDetails() to get details about the token<br />
        /// It is dependent on the configured settings<br />
        ///
        /// Before doing this, THE DEFAULTS IN THE CONSTRUCTOR APPLY<br />
        ///
        /// default 'encryptionType' is AES-128, to change specify paramater as such:<br />
        /// .EncryptionType = EncryptionType.AES256;
        ///
        /// default 'loggingDirectory' is "." (which is the same location consumer is running) to change specify paramater as such:<br />
        /// .LoggingDirectory = "c:/astoken/";
        ///
        /// default 'asTokenGenPath' is C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe to change specify paramater as such:<br />
        /// .AsTokenGenPath = "C:/Program Files (x86)/Norbenor/Enterprise Server/bin/astokengen.exe";
        ///
        /// default 'lifeSeconds' is 86400 (24 hours) to change specify paramater as such:<br />
        /// .LifeSeconds = 600;
        /// </summary>
        [Obsolete("use generateASToken()")]
        public string generateToken()
        {
            string token = this.tokenGenCore();
            if(token==null){
                token = ASTokenGen.DEFAULT_TOKEN;
            }
            return token;
        }

        /// <summary>
        /// Gets the token details based upon the token string provided<br />
        /// Will return null in the event of an error<br />
        /// Token cannot be blank (null or empty), and cannot contain spaces<br />
        ///
        /// Note: the token settings passed here do not need to match what have are set in this class
        /// because the settings when the token string was generated will be in the token string that norbenor sees<br />
        /// you can still use .Logging=true to record a log
        /// </summary>
        public ASToken getTokenDetails(string token)
        {
            if (this.isBlank(token) || token.Contains(" "))
            {
                this.log("Error: Token must not be blank and cannot contain spaces.");
                return null;
            }
            if (!this.meetsAsTokenGenVersionRequirements()) { return null; }
            List<string> args = new List<string>();
            args.Add("-t");
            args.Add(token);
            if (this.isBlank(this._encryptionKey))
            { this.log("Info: Only file paths will be returned, if you set the encryption key you will get more information."); }
            else
            {
                args.Add("-k");
                args.Add(this._encryptionKey);
            }
            List<string> list = this.executeAsTokenGen(args, false);
            // An empty output is reported as null, not as a token with no details.
            if (list.Count <= 0) { list = null; }
            ASToken tokenDetails = null;
            if (list != null) { tokenDetails = new ASToken(token, list); }
            return tokenDetails;
        }

        /// <summary>
        /// Verifies a token according to the current settings
        /// Token cannot be blank (null or empty), and cannot contain spaces
        /// Will return false if the token is not valid
        /// </summary>
        public bool isTokenValid(ASToken token)
        {
            return this.isTokenValid(token.ToString());
        }

        /// <summary>
        /// Verifies a token according to the current settings
        /// Token cannot be blank (null or empty), and cannot contain spaces
        /// Will return false if the token is not valid
        /// </summary>
        public bool isTokenValid(string token)
        {
            if (this.isBlank(token) || token.Contains(" "))
            {
                this.log("Error: Token must not be blank and cannot contain spaces.");
                return false;
            }
            return this.tokenGenCore(token) != null;
        }

        /// <summary>
        /// writes out the paths tokengen will use for auth token creation
        /// </summary>
        private void writePathsListContents(StreamWriter file)
        {
            foreach (string path in this._paths)
            {
                // The file-pair list holds two lines per path: source then destination. Only the
                // source side matters for download and only the destination for upload; the
                // placeholder fills the ignored side.
                if (this.Direction == Direction.DOWNLOAD) { file.Write(path + "\n"); file.Write("generating-download-token-destination-path-ignored\n"); }
                else { file.Write("generating-upload-token-source-path-ignored\n"); file.Write(path + "\n"); }
            }
        }

        /// <summary>
        /// writes out the config file if an encryption key is used
        /// </summary>
        private void writeNorbenorConfContents(StreamWriter file)
        {
            // The username and key are escaped, so '<' or '&' in them stays part of the value.
            file.Write("<?xml version='1.0' encoding='UTF-8'?>\n" +
                    "<CONF version=\"2\">    \n" +
                        "    <aaa>\n" +
                            "        <realms>\n" +
                                "            <realm>\n" +
                                    "                <users>\n" +
                                        "                    <user>\n" +
                                            "                        <name>" + SecurityElement.Escape(this.Username) + "</name>\n" +
                                            "                        <authorization>\n" +
                                                "                            <token>\n" +
                                                    "                                <encryption_type>" + (this.EncryptionType == null ? EncryptionType.getDefault() : this.EncryptionType) + "</encryption_type>\n" +
                                                    "                                <encryption_key>" + SecurityElement.Escape(this._encryptionKey) + "</encryption_key>\n" +
                                                    "                                <life_seconds>" + this.getLifeSecondsInternal() + "</life_seconds>\n" +
                                                    "                                <filename_hash>sha1</filename_hash>\n" +
                                                "                            </token>\n" +
                                            "                        </authorization>\n" +
                                        "                    </user>\n" +
                                    "                </users>\n" +
                                "            </realm>\n" +
                            "        </realms>\n" +
                        "    </aaa>\n" +
                    "</CONF>");
        }

        /// <summary>
        /// The file is registered for cleanup before being written, so even a partly written file
        /// is deleted after the run. On failure the path is still returned and the generator is
        /// pointed at a missing file.
        /// </summary>
        private string createTempFile(string namePrefix, WriteToFile fileWriteFunc)
        {
            string filename = this.getTempFile(namePrefix);
            try
            {
                using (StreamWriter file = new StreamWriter(filename))
                {
                    // Register before any write can throw.
                    this._tempFiles.Add(filename);
                    fileWriteFunc.Invoke(file);
                    file.Flush();
                    file.Close();
                    this.log("Temp file created (" + namePrefix + "). Path: " + filename);
                }
            }
            catch (Exception e)
            {
                this.log("Temp file not created (" + namePrefix + ")! File error: " + e.Message);
            }
            return filename;
        }

        private void cleanUpTempFiles()
        {
            log("Cleaning up files...");
            foreach (string tempFilePath in this._tempFiles)
            {
                if (File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                        log("Temp file deleted: " + tempFilePath);
                    }
                    catch (Exception e)
                    {
                        log("Temp file not deleted: " + tempFilePath);
                        log("Temp file delete error: " + e.Message);
                    }
                }
            }
            log("Clean up finished!");
        }

        /// <summary>
        /// Picks a name that does not exist yet, trying up to five times. The exists check and the
        /// later creation are separate steps, so another process could still take the name in
        /// between.
        /// </summary>
        private string getTempFile(string prefix)
        {
            int maxTries = 5;
            string finalTempFilePathValue = "";
            Random random = new Random();
            string tempFilePath = "";
            int tries = 0;
            try
            {
                // On failure the prefix stays "", giving a path relative to the current directory.
                tempFilePath = Path.GetTempPath();
            }
            catch (Exception e)
            {
                this.log("Failed to get temp folder... using local directory. Debug: " + e.Message);
            }
            while (finalTempFilePathValue == "" && tries < maxTries)
            {
                tries++;
                string attemptedNewTempFilePath = tempFilePath + "norbenor-tokengenlib3.1-" + prefix + "-" + random.Next(0, 1000000000) + ".tmp";
                if (File.Exists(attemptedNewTempFilePath))
                {
                    this.log("Attempted temp file already exists... - " + attemptedNewTempFilePath + " - (this is a one in a billion chance)");
                }
                else
                {
                    finalTempFilePathValue = attemptedNewTempFilePath;
                    this.log("Temp file chossen: " + finalTempFilePathValue);
                }
            }
            // This is also true when the fifth try succeeded, so a success on the last attempt is
            // reported as "pathError".
            if (tries >= maxTries) {
                finalTempFilePathValue = "pathError";
                log("Critical-Error: Temp file already exists and maximum tries was reached (this is next to impossible, something must be really wrong)");
            }
            return finalTempFilePathValue;
        }

        private string tokenGenCore()
        {
            return this.tokenGenCore(null);
        }

        /// <summary>
        /// With verifyToken null this generates a token; otherwise it asks the generator to verify
        /// that token. Either way, any first output line from a zero exit counts as success.
        /// </summary>
        private string tokenGenCore(string verifyToken)
        {
            string token = null;
            List<string> arguments = new List<string>();
            //ensure version of astokengen.exe is supported
            if (!this.meetsAsTokenGenVersionRequirements()) { return null; }
            //ensure we have all necessities
            if (this.isBlank(this.Username))
            {
                this.log("Username must be specified.");
                return null;
            }
            if (this._paths.Count == 0)
            {
                this.log("You must add at least one path.");
                return null;
            }
            //arguments and temp files
            if (this._encryptionKey == "")
            {
                if (this.EncryptionType != null)
                {
                    this.log("Error: Missing encryption key! You specified the encryption type, but failed to specify the encryption key.");
                    return null;
                }
                else if (this.LifeSeconds != -1)
                {
                    this.log("Error: Missing encryption key! You specified the token life in seconds, but failed to specify the encryption key.");
                    return null;
                }
                else
                {
                    if (!this.isBlank(this.NorbenorConfFilePath))
                    {
                        arguments.Add("-f");
                        arguments.Add(this.NorbenorConfFilePath);
                    }
                }
            }
            else
            {
                this.log("Encryption key specified, ignoring norbenor.conf");
                arguments.Add("-f");
                // The temp conf replaces any NorbenorConfFilePath so the key, type and life set
                // here take effect.
                arguments.Add(this.createTempFile("norbenor.conf", this.writeNorbenorConfContents));
            }

            if (Direction.DOWNLOAD == this.Direction) { arguments.Add("--mode=recv"); }
            else { arguments.Add("--mode=send"); }

            arguments.Add("--user=" + this.Username);
            // Created in this order, both temp files are deleted by executeAsTokenGen's cleanup,
            // whatever the outcome.
            arguments.Add("--file-pair-list=" + this.createTempFile("paths.list", this.writePathsListContents));

            if (this.Logging && !this.isBlank(this._loggingDirectory))
            {
                arguments.Add("-L");
                arguments.Add(this._loggingDirectory);
            }

            if (verifyToken != null)
            {
                arguments.Add("-v");
                arguments.Add(verifyToken);
            }

            List<string> lines = this.executeAsTokenGen(arguments,true);
            if (lines.Count > 0) { token = lines[0]; }

            return token;
        }

        /// <summary>
        /// Returns a list of string lines that the console app returns, empty if no return or on error, null if the app path is not set<br />
        /// </summary>
        /// <param name="arguments">Arguments to pass to console app</param>
        /// <param name="expectingOneLineResponse">
        /// if false responses are assumed to be a multi line output(for example use -A with this to return multiple lines about version)<br />
        /// if true only checks for the first line response and only returns one line<br />
        /// false assumes a multi line output, this is used for -A<br />
        /// true assumes a one line response, this is used when -A is not used<br />
        /// </param>
        private List<string> executeAsTokenGen(List<string> arguments, bool expectingOneLineResponse)
        {
            List<string> lines = new List<string>();
            if (this.AsTokenGenPath == "") { this.log("Could not auto detect asTokenGenPath, please set this."); return null; }
            try
            {
                /*
                 * using console app vs directly calling token library code:
                 * ---since astokengen does not provide security information in the built library, we cannot
                 * work directly with the underlying code right now unless we change astokengen to expose this.
                 *
                 * ---Additionally, astokengen potential bugs can be fixed without changing this library.
                 * It can be updated without breaking anything if we provide the astokengen.exe in its own folder
                 */

                if (arguments.Contains("-L"))
                {
                    this.log("Info: Log directory=" + this.LoggingDirectory);
                }
                StringBuilder sb = new StringBuilder();
                StringBuilder logArgs = new StringBuilder();
                bool hideNext = false;
                // The argument after "-k" is the encryption key and is masked in the log only; the
                // real value is still passed on the command line.
                foreach (string arg in arguments)
                {
                    string quotedArg = quoteArgument(arg);
                    sb.Append(" " + quotedArg);
                    logArgs.Append(" " + (hideNext ? "****" : quotedArg));
                    hideNext = arg == "-k";
                }
                this.log("Going to Run: " + this.AsTokenGenPath + " " + logArgs.ToString());
                log("Running...");
                ProcessStartInfo start = new ProcessStartInfo();
                start.UseShellExecute = false;
                start.FileName = this.AsTokenGenPath;
                start.Arguments = sb.ToString();
                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                try
                {
                    using (Process process = Process.Start(start))
                    {
                    // Both streams are drained before waiting, so a full pipe cannot block the process.
                    Task<string> errorText = process.StandardError.ReadToEndAsync();
                    StringReader processOutput = new StringReader(process.StandardOutput.ReadToEnd());
                    process.WaitForExit();
                    StringReader processError = new StringReader(errorText.Result);
                    int exitCode = process.ExitCode;
                    log("Ran!");

                    // A non-zero exit is expected with -A, so it is not logged as an error and its
                    // output is still kept.
                    if (exitCode != 0 && !arguments.Contains("-A")) { this.log("Error: Something went wrong, exit code: " + exitCode); }

                    log("Displaying output streams...");
                    log("--- BEGIN RETURNED STREAM ---");
                    if (exitCode != 0)
                    {
                        string processErrorLine;
                        while ((processErrorLine = processError.ReadLine()) != null)
                        {
                            this.log(processErrorLine);
                        }
                    }
                    string line;
                    while ((line = processOutput.ReadLine()) != null)
                    {
                        if (exitCode == 0 || arguments.Contains("-A"))// adding these lines with no exit errors or a -A argument
                        {
                            // Only the first output line is kept, cut at any embedded CR or LF;
                            // later lines are just logged.
                            if (expectingOneLineResponse) { if (lines.Count <= 0) { line = line.Split('\r')[0]; line = line.Split('\n')[0]; lines.Add(line); } }
                            else { lines.Add(line); }
                        }
                        this.log(line);
                    }
                    log("--- END RETURNED STREAM ---");
                    }
                }
                catch (Exception e)
                {
                    this.log("Error: " + e.Message);
                }
            }
            catch (Exception e)
            {
                this.log("Error: " + e.Message);
            }
            finally
            {
                // Runs even when the process could not start, so temp files never survive a call.
                this.cleanUpTempFiles();
                this.log("Info: Log directory= " + this.LoggingDirectory);
            }
            return lines;
        }

        /// <summary>
        /// Quotes using the rules the Windows command-line parser applies. A backslash run is
        /// doubled only before a quote or at the closing quote, e.g. a\"b becomes "a\\\"b".
        /// Arguments without space, tab or quote pass unchanged, including the empty string.
        /// </summary>
        private static string quoteArgument(string arg)
        {
            if (arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) { return arg; }
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in arg)
            {
                if (ch == '\\') { backslashes++; continue; }
                if (ch == '"') { quoted.Append('\\', backslashes * 2 + 1); }
                else { quoted.Append('\\', backslashes); }
                backslashes = 0;
                quoted.Append(ch);
            }
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }

        private bool meetsAsTokenGenVersionRequirements()
        {
            this.log("Checking astokengen version...");
            string sVersion = this.getAsTokenGenVersion();
            // Either conversion throws on a non-numeric part, and that exception reaches the
            // caller uncaught.
            long version = this.versionStringToVersionLong(sVersion);
            long minimumVersion = this.versionStringToVersionLong(ASTokenGen.MINIMUM_ASTOKENGEN_VERSION);
            bool meetsRequirements = version >= minimumVersion;
            if (meetsRequirements) { this.log("ASTokenGen meets requirements"); }
            else { this.log("Current astokengen (Version: " + sVersion + ", at path: " + this._asTokenGenPath + ") does not meet minimum version (" + ASTokenGen.MINIMUM_ASTOKENGEN_VERSION + ")"); }
            return meetsRequirements;
        }

        /// <summary>
        /// Converts a version string x.x.x.x to a long and pads each argument (array length 4 index 0-3) by using 'argument'.PadLeft(length,'char')
        /// This is useful for comparing version strings
        ///
        /// Example use: assert aVersionString.versionStringToVersionLong() >= bVersionString.versionStringToVersionLong();
        /// </summary>
        public long versionStringToVersionLong(string inVersion)
        {
            // Parts are padded to 3,3,3,8 digits and concatenated, e.g. "3.1.0.65398" gives
            // 003001000000065398. Missing parts count as 0. A part longer than its width shifts
            // all later digits and breaks the ordering, and five or more parts ignore the extra
            // ones.
            string[] versionArray = inVersion.Split('.');
            StringBuilder versionStringBuilder = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                string current = null;
                if (i < versionArray.Length) { current = versionArray[i]; } else { current = "0"; }
                if (i == 3) { current = current.PadLeft(8, '0'); } else { current = current.PadLeft(3, '0'); }
                versionStringBuilder.Append(current);
            }
            return Int64.Parse(versionStringBuilder.ToString());
        }

        private bool isBlank(string inString)
        {
            return inString == null || inString.Equals("");
        }

        private void log(string logMessage)
        {
            // Writes to the console only; LoggingDirectory is not used here and is passed to the
            // generator's own -L option instead.
            if (this.Logging) { Console.Out.WriteLine("LOG: "+logMessage); }
        }
    }
}
