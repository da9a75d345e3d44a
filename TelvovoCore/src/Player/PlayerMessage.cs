/*
 * Represents one player message and converts it to and from an XML envelope whose headers carry
 * the routing fields. FromString deserializes the envelope and copies the required partner and
 * host headers, plus the optional source and error headers, into properties. It then reads the
 * command from a "command" header for Internal messages, or from a JSON body for External ones.
 * Any failure is logged and stored in HasError and LastError instead of being thrown. ToString
 * goes the other way: it writes current property values over the copied headers and wraps Response
 * as CDATA in the body. Static factories build error, event, empty and command-line messages.
 */
using System;
using System.IO;
using static Telvovo.Core.Partner;
using System.Xml;
using Telvovo.Core.Messages;
using Telvovo.Core.Diagnostics;

namespace Telvovo.Core.Player
{
    public class PlayerMessage : Coms.CommMessage
    {
        public MessageType MessageType { get; set; }

        public PlayerCommand Command { get; set; }

        /// <summary>
        /// Defaults to JSON in both constructors. Only FromString changes it, and only for External
        /// messages that have a requestformat header.
        /// </summary>
        public RequestFormat RequestFormat { get; private set; }
        
        public string PartnerID { get; set; }
        public string PartnerHost { get; set; }

        /// <summary>
        /// Starts empty. FromString replaces it wholesale with the deserialized headers, and
        /// CreateError replaces it with a fresh collection. ToString writes every entry back out
        /// before overriding the reserved keys.
        /// </summary>
        public NameValueCollection Headers { get; private set; }

        /// <summary>
        /// Set only from the JSON body of an External message in FromString. It stays null for
        /// Internal messages and for messages built through the factories.
        /// </summary>
        public NameValueCollection RequestParams { get; private set; }

        /// <summary>
        /// No constructor creates this collection. It stays null until FromString copies it from
        /// the envelope or CreateMessageFromCommandLine meets an unreserved argument.
        /// </summary>
        public NameValueCollection AdditionalData { get; private set; }

        /// <summary>
        /// These are filled from the haserror and lasterror headers, and FromString's outer catch
        /// also sets them when parsing fails. Callers should check HasError after constructing from
        /// a raw request.
        /// </summary>
        public string LastError { get; set; }
        public bool HasError { get; set; }

        public bool Initalize {get; set; }

        public PlayerMessage(string msgID) : base (msgID)
        {
            this.Headers = new NameValueCollection();
            this.RequestFormat = RequestFormat.JSON;
            this.Initalize = false;
        }

        /// <summary>
        /// Parses immediately. FromString swallows its own exceptions, so this constructor does not
        /// throw for malformed input; the caller learns of a failure only through HasError and
        /// LastError.
        /// </summary>
        public PlayerMessage(string msgID, string rawRequest) : base(msgID, rawRequest)
        {
            this.Headers = new NameValueCollection();
            this.RequestFormat = RequestFormat.JSON;
            this.FromString(rawRequest);
        }

        public void FromString(string rawRequest)
        {
            try
            {
                if (!string.IsNullOrEmpty(rawRequest))
                {
                    // Headers is replaced here, not merged, so any header added before this call
                    // is lost.
                    var message = MessageSerializer.XmlDeserialise<SerializablePlayerMessage>(rawRequest);
                    this.MessageType = message.MessageType;
                    this.Headers = message.Headers;
                    this.AdditionalData = message.AdditionalData;

                    // Partner and host are checked before anything else. A message lacking either
                    // stops here, with PartnerID or PartnerHost left empty and the outer catch
                    // recording the error.
                    this.PartnerID = string.Empty;
                    if (Headers.ContainsKey("partner"))
                    {
                        this.PartnerID = this.Headers["partner"];
                    }
                    else
                    {
                        throw new InvalidDataException("Partner ID required");
                    }

                    this.PartnerHost = string.Empty;
                    if (Headers.ContainsKey("host"))
                    {
                        this.PartnerHost = this.Headers["host"];
                    }
                    else
                    {
                        throw new InvalidDataException("Host required");
                    }

                    if (Headers.ContainsKey("source"))
                    {
                        // Source parsing ignores case, so "commandline" matches
                        // InitSource.CommandLine. An unknown name throws and is recorded by the
                        // outer catch.
                        this.Source = (InitSource)Enum.Parse(typeof(InitSource), this.Headers["source"],true);
                    }

                    if (Headers.ContainsKey("haserror"))
                    {
                        bool hasError = false;
                        // A haserror value that bool.TryParse rejects is ignored and leaves
                        // HasError unchanged.
                        if (bool.TryParse(this.Headers["haserror"], out hasError))
                        {
                            this.HasError = hasError;
                        }
                    }

                    if (Headers.ContainsKey("lasterror"))
                    {
                        this.LastError = this.Headers["lasterror"];
                    }

                    // Messages of any other MessageType get no command and keep the defaults for
                    // Command and RequestFormat.
                    if (message.MessageType == MessageType.Internal)
                    {
                        try
                        {
                            // Any failure here, whether a missing header or a name outside
                            // PlayerCommand, is replaced by one InvalidDataException, so LastError
                            // reads the same for both.
                            var cmd = this.Headers["command"];
                            this.Command = (PlayerCommand)Enum.Parse(typeof(PlayerCommand), cmd, true);
                        }
                        catch
                        {
                            throw new InvalidDataException("Unknown or missing command");
                        }
                    }
                    else if (message.MessageType == MessageType.External)
                    {
                        try
                        {
                            var requestFormat = this.Headers["requestformat"];
                            this.RequestFormat = (RequestFormat)Enum.Parse(typeof(RequestFormat), requestFormat,true);
                        }
                        catch
                        {
                            throw new InvalidDataException("Unknown or missing Request Format");
                        }

                        try
                        {
                            JSMessage jsMessage = null;
                            // An absent or empty body leaves jsMessage null, which makes the
                            // command step below fail.
                            if ((message.Body != null) && !string.IsNullOrEmpty(message.Body.InnerText))
                            {
                                jsMessage = MessageSerializer.JsonDeserialise<JSMessage>(message.Body.InnerText); 
                            }

                            try
                            {
                                this.Command = (PlayerCommand)Enum.Parse(typeof(PlayerCommand), jsMessage.Command, true);
                                this.RequestParams = jsMessage.Params;
                            }
                            catch
                            {
                                throw new InvalidDataException("Unknown or missing Command");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Every failure in this block ends here, including the inner "Unknown
                            // or missing Command". The raw request and body text are logged with
                            // the cause, and the caller sees only "Unable to read request
                            // parameters" in LastError.
                            var newEx = new Exception(string.Format("Error parsing JSON! RawRequest = {0}, JSON = {1}", rawRequest, message.Body == null ? null : message.Body.InnerText),ex);
                            LoggingController.LogError(newEx);
                            throw new InvalidDataException("Unable to read request parameters");
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Catch-all for the whole parse, so nothing propagates to the caller. The
                // exception message becomes LastError, for example "Host required" when the host
                // header is missing.
                LoggingController.LogError(ex);
                this.HasError = true;
                this.LastError = ex.Message;
            }
        }

        /// <summary>
        /// Builds a new envelope instead of reusing Headers, so serializing does not alter this
        /// message's own headers.
        /// </summary>
        public override string ToString()
        {
            var serializedMessage = string.Empty;
            try
            {
                var message = new SerializablePlayerMessage();
                message.MessageType = this.MessageType;
                foreach (var header in this.Headers)
                {
                    message.Headers.Add(header.Key, header.Value);
                }

                message.AdditionalData = this.AdditionalData;

                // Reserved keys are written after the copy, so property values win over stale
                // headers. For example, a header partner=a with PartnerID changed to b serializes
                // as partner=b.
                if (message.Headers.ContainsKey("partner"))
                {
                    message.Headers["partner"] = this.PartnerID;
                }
                else
                {
                    message.Headers.Add("partner", this.PartnerID);
                }


                if (message.Headers.ContainsKey("host"))
                {
                    message.Headers["host"] = this.PartnerHost;
                }
                else
                {
                    message.Headers.Add("host", this.PartnerHost);
                }


                if (message.Headers.ContainsKey("source"))
                {
                    message.Headers["source"] = this.Source.ToString();
                }
                else
                {
                    message.Headers.Add("source", this.Source.ToString());
                }

                // command and requestformat are written for Internal and External messages alike,
                // although FromString reads each one for only one of the two types.
                if (message.Headers.ContainsKey("command"))
                {
                    message.Headers["command"] = this.Command.ToString();
                }
                else
                {
                    message.Headers.Add("command", this.Command.ToString());
                }

                if (message.Headers.ContainsKey("requestformat"))
                {
                    message.Headers["requestformat"] = this.RequestFormat.ToString();
                }
                else
                {
                    message.Headers.Add("requestformat", this.RequestFormat.ToString());
                }

                if (message.Headers.ContainsKey("haserror"))
                {
                    message.Headers["haserror"] = this.HasError.ToString();
                }
                else
                {
                    message.Headers.Add("haserror", this.HasError.ToString());
                }

                if (message.Headers.ContainsKey("lasterror"))
                {
                    message.Headers["lasterror"] = this.LastError;
                }
                else
                {
                    message.Headers.Add("lasterror", this.LastError);
                }


                // Response, when set, travels as a CDATA section inside a Data element. FromString
                // reads the body's InnerText as JSON, so an External reply round-trips through
                // this element.
                if (!string.IsNullOrEmpty(this.Response))
                {
                    var doc = new XmlDocument();
                    var xmlData = doc.CreateElement("Data");
                    xmlData.AppendChild(doc.CreateCDataSection(this.Response));
                    message.Body = xmlData;
                }
	            serializedMessage = MessageSerializer.XmlSerialize<SerializablePlayerMessage>(message);

            }
            catch (Exception ex)
            {
                // On any failure the error is logged and serializedMessage keeps its empty-string
                // start value, so callers receive "" instead of an exception.
                LoggingController.LogError(ex);
            }
            return serializedMessage;
        }


        /// <summary>
        /// Builds an External PlayerEvent whose Headers hold only eventname=OnPlayerError. ToString
        /// adds the reserved headers later, and the error text travels as JSON in Response.
        /// </summary>
        public static PlayerMessage CreateError(string msgID, string errorMessage)
        {
            var message = new PlayerMessage(msgID);
            message.MessageType = MessageType.External;
            message.Command = PlayerCommand.PlayerEvent;
            message.Headers = new NameValueCollection();
            message.Headers.Add("eventname", PlayerEvent.OnPlayerError.ToString());
            var msgParams = new {Command = PlayerEvent.OnPlayerError.ToString(), Message = errorMessage};
            message.Response = msgParams.ToJSON();
            return message;
        }

        public static PlayerMessage CreateExternalEvent()
        {
            // These factories set only the message ID and MessageType. PartnerID, PartnerHost,
            // Command and Response keep their defaults.
            return new PlayerMessage(EVENT_MSG_ID) { MessageType = MessageType.External };
        }

        public static PlayerMessage CreateInternalEvent()
        {
            return new PlayerMessage(EVENT_MSG_ID) { MessageType = MessageType.Internal };
        }

        public static PlayerMessage CreateEmptyMessage()
        {
            return new PlayerMessage(EMPTY_MSG_ID) { MessageType = MessageType.Internal };
        }


        /// <summary>
        /// Starts as an Internal Initialize message from the command line and scans args from index
        /// 1 as key/value pairs. command, productid and launchsessionid feed a JSMessage, reserved
        /// words are skipped one at a time, and any other key goes into AdditionalData with the
        /// value that follows it.
        /// </summary>
        public static PlayerMessage CreateMessageFromCommandLine(string partnerID, string partnerHost, string[] args)
        {
            // Both partner values are required. The exception text includes the joined arguments,
            // or "null" when args is null.
            if(string.IsNullOrEmpty(partnerID) || string.IsNullOrEmpty(partnerHost))
            {
                string argsString = (args == null ? "null" : string.Join(" ", args));
                throw new ApplicationException("Invalid partner details, args = " + argsString);
            }
            var message = new PlayerMessage(EMPTY_MSG_ID);
            message.PartnerID = partnerID;
            message.PartnerHost = partnerHost;
            message.Source = InitSource.CommandLine;
            message.Command = PlayerCommand.Initialize; // value will be changed if a command is passed in on the command-line
            message.MessageType = MessageType.Internal; // could be changed to MessageType.External with a command
            var jsMessage = new JSMessage();

            if(args.Length > 1)
            {
                // Each key takes the argument after it as its value, so a last argument, which has
                // none, is not read as a key.
                for (int i = 1; i < args.Length - 1; i++)
                {
                    // Keys are matched case-sensitively here. "Command" therefore falls to the
                    // default branch, where ReservedArg treats it as reserved and skips it alone.
                    switch (args[i])
                    {
                        case "command":
                            // Enum.Parse ignores case but throws on an unknown name, and that
                            // exception leaves this method.
                            message.Command = (PlayerCommand)Enum.Parse(typeof(PlayerCommand), args[i + 1], true);
                            jsMessage.Command = args[i+1];
                            i++;
                            break;
                        case "productid":
                            if (jsMessage.Params == null) jsMessage.Params = new NameValueCollection();
                            jsMessage.Params.Add("productid", args[i + 1]);
                            i++;
                            break;
                        case "launchsessionid":
                            if (jsMessage.Params == null) jsMessage.Params = new NameValueCollection();
                            jsMessage.Params.Add("launchsessionid", args[i + 1]);
                            i++;
                            break;
                        // Example: with partner "partnerX" and args exe, partnerX, hostY,
                        // productid, 42, indexes 1 and 2 are reserved and skipped singly. Then
                        // productid consumes 42 and the loop ends.
                        default:
                            if (!ReservedArg(partnerID, partnerHost, args[i]))
                            {
                                if (message.AdditionalData == null) message.AdditionalData = new NameValueCollection();
                                message.AdditionalData.Add(args[i], args[i + 1]);
                                i++;
                            }
                            break;
                    }
                }

                // Only productid or launchsessionid create Params, so a command given alone keeps
                // the message Internal with no Response. Once Params exist, the message becomes
                // External and the whole JSMessage, command included, is serialized into Response.
                if (jsMessage.Params != null)
                {
                    message.MessageType = MessageType.External;
                    message.Response = MessageSerializer.JsonSerialise<JSMessage>(jsMessage);
                }
            }
            return message;
        }

        /// <summary>
        /// Checks the lower-cased argument by substring against the four header names, so
        /// "hostname" or "mycommand" count as reserved. It also checks case-insensitive equality
        /// with the partner ID and host values themselves.
        /// </summary>
        private static bool ReservedArg(string partnerID, string partnerHost, string arg)
        {
            var reserved = false;
            var argLower = arg.ToLower();
            if(argLower.Contains("command") || argLower.Contains("requestformat") || argLower.Contains("partner") || argLower.Contains("host") ||
               argLower.Equals(partnerHost, StringComparison.InvariantCultureIgnoreCase) || argLower.Equals(partnerID, StringComparison.InvariantCultureIgnoreCase))
            {
                reserved = true;
            }
            return reserved;
        }
    }
}
