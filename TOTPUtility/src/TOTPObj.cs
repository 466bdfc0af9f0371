/*
 * Holds one TOTP account entry (name, issuer, secret, mode) together with a TOTP.Totp instance
 * that produces its current code. The factory builds the entry and its generator, and returns null
 * if the generator rejects its arguments with an ArgumentException. The JSON constructor rebuilds
 * an entry from the object text that toJsonString writes. The four-value constructor leaves the
 * generator unset, so getCode and Totp need one of the other two paths. ID is a fresh GUID per
 * instance and is never written to JSON, so it changes on every save and load.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Timers;

namespace TOTPUtility
{
    public class TOTPObj
    {
        private string issuer;
        private string secret;
        private string name;
        /// <summary>
        /// Set only by TOTPObjFactory and the JSON constructor.
        /// </summary>
        private TOTP.Totp totpObj;
        /// <summary>
        /// Set to true only by the four-value constructor, so it stays false for entries built from
        /// JSON.
        /// </summary>
        public bool valid;
        
        public TOTPObj(string name, string issuer, string secret, int mode)
        {
            Issuer = issuer;
            Name = name;
            Secret = secret;
            // Every construction draws a new GUID, so two objects with the same data still get
            // different IDs.
            ID = Guid.NewGuid().ToString();
            Mode = mode;
            valid = true;
        }

        public static TOTPObj TOTPObjFactory(string name, string issuer, string secret, int mode)
        {
            try
            {

                TOTPObj out_obj = new TOTPObj(name, issuer, secret, mode);
                // Only an ArgumentException from here or the constructor is caught; any other
                // exception reaches the caller.
                out_obj.totpObj = new TOTP.Totp(secret, 30, 6, mode);
                return out_obj;
            }
            catch (System.ArgumentException argEx)
            {
                System.Console.WriteLine(@"Caught ArgumentException: " + argEx);
                return null;
            }
        }

        /// <summary>
        /// Empty strings and mode 1 are the defaults for any property the text does not contain.
        /// </summary>
        public TOTPObj(string jsonStr)
        {
            string name = "";
            string issuer = "";
            string secret = "";
            int mode = 1;
            var jsonReader = new JsonTextReader(new StringReader(jsonStr));
            while (jsonReader.Read())
            {
                
                // Start and end object tokens have a null Value, so only property names and
                // primitive values get past this test.
                if (jsonReader.Value != null)
                {
                    // A property-name token already has Path equal to its name, so for
                    // {"Name":"a"} the name token would otherwise set name to "Name" before the
                    // value token sets it to "a".
                    if (!jsonReader.TokenType.ToString().Equals("PropertyName"))
                    {
                        // Paths are compared exactly and case-sensitively, so nested or unknown
                        // properties are ignored.
                        if (jsonReader.Path.Equals("Name"))
                        {
                            name = jsonReader.Value.ToString();
                        }
                        else if (jsonReader.Path.Equals("Issuer"))
                        {
                            issuer = jsonReader.Value.ToString();
                        }
                        else if (jsonReader.Path.Equals("Secret"))
                        {
                            secret = jsonReader.Value.ToString();
                        }
                        else if (jsonReader.Path.Equals("Mode"))
                        {
                            // A Mode value that is not an integer throws FormatException out of
                            // the constructor.
                            mode = int.Parse(jsonReader.Value.ToString());
                        }
                    }
                }
            }
            Issuer = issuer;
            Name = name;
            Secret = secret;
            totpObj = new TOTP.Totp(secret, 30, 6, mode);
            ID = Guid.NewGuid().ToString();
            Mode = mode;
        }

        /// <summary>
        /// Writes the same four property names the JSON constructor reads back; ID and valid are
        /// left out.
        /// </summary>
        public string toJsonString()
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                
                writer.WritePropertyName("Name");
                writer.WriteValue(name);

                writer.WritePropertyName("Issuer");
                writer.WriteValue(issuer);

                writer.WritePropertyName("Secret");
                writer.WriteValue(secret);

                writer.WritePropertyName("Mode");
                writer.WriteValue(Mode);

                writer.WriteEndObject();
            }
            return sb.ToString();
        }

        public string getCode()
        {
           // Depends on totpObj, which the four-value constructor never sets.
           return totpObj.getCodeString();
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string Issuer
        {
            get
            {
                return this.issuer;
            }
            set
            {
                this.issuer = value;
            }
        }

        public string Secret
        {
            get
            {
                return this.secret;
            }
            set
            {
                this.secret = value;
            }
        }

        /// <summary>
        /// Each read produces a new code, so the value follows the clock rather than being cached.
        /// </summary>
        public string Totp
        {
            get
            {
                return getCode();
            }
        }

        public string ID { get; set; }

        public int Mode { get; set; } 
    }
}
