/*
 * Holds the details of one token: user, transfer direction, expiration, number of paths and the
 * token string. One constructor takes known values and works out the expiration from a life in
 * seconds. The other fills the fields by reading "key: value" lines returned by the astokengen
 * tool. The expiration is kept as a minute-precision string in the invariant culture and is parsed
 * again each time ExpirationTime is read.
 */
using System;
using System.Collections.Generic;

namespace norbenor.tokengen
{
    public class ASToken
    {
        private const string DATE_FORMAT = "yyyy-MM-dd HH:mm";
        private string _user;
        private Direction _direction;
        private string _expirationString = null;
        private string _tokenString = null;
        /// <summary>
        /// Stays -1 when parsed details contain no "total files" line.
        /// </summary>
        private int _numberOfPaths = -1;

        internal ASToken(string user, Direction direction, long lifeSeconds, int numberOfPaths, string tokenString)
        {
            this._user = user;
            this._direction = direction;
            // A negative life means no expiration is known, so ExpirationTime returns null.
            if (lifeSeconds < 0)
            {
                this._expirationString = null;
            }
            else
            {
                // Uses local time. The format drops seconds, so a 600-second life started at
                // 14:05:30 is stored as 14:15.
                DateTime expirationTime = DateTime.Now.Add(TimeSpan.FromSeconds(lifeSeconds));
                this._expirationString = expirationTime.ToString(DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
            }
            this._numberOfPaths = numberOfPaths;
            this._tokenString = tokenString;
        }

        /// <summary>
        /// Fields that no detail line matches keep their defaults, so Direction can be null here.
        /// </summary>
        internal ASToken(string token, List<string> detailsToParse)
        {
            this.parseDetails(token, detailsToParse);
        }

        public int NumberOfPaths
        {
            get
            {
                return _numberOfPaths;
            }
        }

        public string User
        {
            get
            {
                return _user;
            }
        }

        public Direction Direction
        {
            get
            {
                return _direction;
            }
        }

        public Nullable<DateTime> ExpirationTime
        {
            get
            {
                Nullable<DateTime> expirationTime = null;
                // A null or badly formed string makes ParseExact throw, and that is turned into
                // null.
                try
                {
                    expirationTime = DateTime.ParseExact(this._expirationString, ASToken.DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    expirationTime = null;
                }
                return expirationTime;
            }
        }

        public string TokenString
        {
            get
            {
                return _tokenString;
            }
        }

        public override string ToString()
        {
            return this.TokenString;
        }

        private void parseDetails(string token, List<string> detailsToParse)
        {
            if (token != null)
            {
                this._tokenString = token;
            }

            if (detailsToParse == null)
            {
                return;
            }

            foreach (string line in detailsToParse)
            {
                if (line.Contains(":"))
                {
                    string[] rowArgs = line.Split(':');
                    // Keys are lowercased and matched with Contains, so case and extra words
                    // around a key do not matter.
                    string key = rowArgs[0].Trim().ToLower();
                    string value = rowArgs[1].Trim();
                    if (key.Contains("total files"))
                    {
                        this._numberOfPaths = Int32.Parse(value);
                    }
                    else if (key.Contains("user name"))
                    {
                        this._user = value;
                    }
                    else if (key.Contains("expiration time"))
                    {
                        // The time "HH:mm" holds a colon, so the split cuts it in two. For
                        // "Expiration time: d 14:15" the parts are "d 14" and "15", which are
                        // joined back with ':'.
                        this._expirationString = value + ":" + rowArgs[2];
                    }
                    else if (key.Contains("direction"))
                    {
                        // Any direction text without "download" is treated as upload.
                        if (value.ToLower().Contains("download"))
                        {
                            this._direction = Direction.DOWNLOAD;
                        }
                        else
                        {
                            this._direction = Direction.UPLOAD;
                        }
                    }
                }
            }
        }
    }
}
