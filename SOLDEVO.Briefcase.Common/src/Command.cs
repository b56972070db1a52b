/*
 * Converts text messages of the form type[key]:value into Command objects and back. ParseString
 * also looks for a device status header in braces, such as {BL=80|C=wifi}. It turns that header
 * into a DeviceState for the sender and passes it to UserRepository.SaveDeviceState in a new
 * NHibernate session before returning, so parsing a message that carries a header has a database
 * side effect. ToString(bool) builds the reverse form. ParseString fills only Key, Type and Value
 * and leaves the other properties at their defaults.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace SOLDEVO.Briefcase.Common
{
    public class Command
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        //id parcel
        public string ParcelKey { get; set; }
        public string MessageId { get; set; }
        public bool Received { get; set; }
        public bool Processed { get; set; }
        public bool Confirmed { get; set; }
        public bool CloseConnection { get; set; }
        public FilePart FilePart { get; set; }

        public DateTime Sent { get; set; }

	    /// <summary>
	    /// Returns null for null or empty input. If there is no '[' after the first character, Type
	    /// and Value stay null and Key is the whole message, header included.
	    /// </summary>
	    public static Command ParseString(string data, string sender)
	    {
	        if (string.IsNullOrEmpty(data))
	        {
	            return null;
	        }

	        string message = data;
	        string value = null;
	        string type = null;

            ////обработка быстрого заголовка
            int xosherstIndex = message.IndexOf('{');
	        DeviceState deviceState = null;
	        // The header is read only when '{' is past the first character and the first '}' comes
	        // after it; a '{' at position 0 is ignored.
	        if (xosherstIndex > 0)
	        {
	            int xoshertModIndex = message.IndexOf('}');
	            if (xoshertModIndex > 0 && xoshertModIndex > xosherstIndex)
	            {
	                string xosherstText = message.Substring(xosherstIndex + 1, xoshertModIndex - xosherstIndex - 1);
	                if (!string.IsNullOrEmpty(xosherstText))
	                {
	                    // Entries are split on '|' and then on the first '='. Entries with no '='
	                    // or an empty name are skipped, and a repeated name makes Dictionary.Add
	                    // throw ArgumentException.
	                    string[] pairs = xosherstText.Split('|');
	                    Dictionary<string, string> values = new Dictionary<string, string>();
	                    foreach (string s in pairs)
	                    {
	                        if (!string.IsNullOrEmpty(s))
	                        {
	                            int equpsIndex = s.IndexOf('=');
	                            if (equpsIndex > 0)
	                            {
	                                values.Add(s.Substring(0, equpsIndex), s.Substring(equpsIndex + 1));
	                            }
	                        }
	                    }

	                    // Any parsed pair creates a DeviceState, even if none of the five
	                    // recognised names is present; unrecognised names are simply dropped.
	                    if (values.Count > 0)
	                    {
	                        deviceState = new DeviceState();
	                        deviceState.Email = sender;
	                        foreach (KeyValuePair<string, string> pair in values)
	                        {
	                            switch (pair.Key)
	                            {
	                                case "BL": deviceState.BatteryLevel = pair.Value; break;
	                                case "BS": deviceState.BatteryState = pair.Value; break;
	                                case "C": deviceState.Network = pair.Value; break;
	                                case "FR": deviceState.FreeRam = pair.Value; break;
	                                case "FS": deviceState.FreeSpase = pair.Value; break;
	                            }
	                        }
	                    }
	                }
	            }
	        }

            //parce {a:b} / type[key]:value
			const char valueSeperator = ':';
			
			// Example: "CONNECT[abc]{BL=80}:user:pwd" gives type "CONNECT", leaves
			// "abc]{BL=80}:user:pwd" in message, and takes "{BL=80}:user:pwd" as the raw value.
			int firstBorderIndex = message.IndexOf('[');
            if (firstBorderIndex > 0)
            {
                type = message.Substring(0, firstBorderIndex);
                message = message.Substring(firstBorderIndex + 1);
                int secondBorderIndex = message.IndexOf(']');
                if (secondBorderIndex > 0)
                {
                    if (message.Length > secondBorderIndex + 1)
                    {
                        value = message.Substring(secondBorderIndex + 1);
                        if (value.StartsWith(valueSeperator.ToString()))
                        {
                            value = value.Substring(1);
                        }

                        // A header placed right after ']' (optionally after ':') is cut off here,
                        // so the example value becomes ":user:pwd", and the next step turns it
                        // into "user:pwd".
                        if (value.StartsWith("{"))
                        {
                            int lastValIndex = value.IndexOf('}');
                            value = value.Substring(lastValIndex + 1);
                        }

                        if (value.StartsWith(valueSeperator.ToString()))
                        {
                            value = value.Substring(1);
                        }
                    }

                    // Without a ']', the key is everything after '['. With ']' but nothing after
                    // it, Value stays null.
                    message = message.Substring(0, secondBorderIndex);
                }
            }

	        if (deviceState != null)
	        {
	            // When no sender was given, a CONNECT message supplies the email: the trimmed
	            // value up to its first ':', so "user:pwd" gives "user".
	            if (string.IsNullOrEmpty(deviceState.Email) && type == "CONNECT")
	            {
                    string user = value;
                    if (!string.IsNullOrEmpty(user))
                    {
                        user = user.Trim();
                        int colonIndex = user.IndexOf(':');
                        if (colonIndex >= 0)
                        {
                            user = user.Substring(0, colonIndex);
                        }
                    }
                    deviceState.Email = user;
	            }
                UserRepository usRep = new UserRepository();
	            using (var session = NHibernateHelper.OpenSession())
	            {
	                usRep.SaveDeviceState(deviceState, session);
	            }
                Logger.Debug(deviceState.ToString());
	        }

            return new Command() {Key = message, Type = type, Value = value};
	    }

	    public string ToString(bool binary)
	    {
	        // Example: Type "MSG", Key "7", Value "hi" gives "MSG[7]:hi", or "MSG[7]hi" when
	        // binary is true. An SD command or an empty Value gives only "SD[7]" or "MSG[7]".
	        return Type + "[" + Key + "]" +
	               ((Type == "SD" || string.IsNullOrEmpty(Value))
	                   ? ""
	                   : (binary ? "" : ":") + Value);
	    }

	    private static readonly ILog Logger = LogManager.GetLogger(typeof(Command));
    }
}
