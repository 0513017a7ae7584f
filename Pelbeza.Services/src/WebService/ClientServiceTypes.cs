namespace Pelbeza.Services.WebService {
    using System;
    using System.ComponentModel;

    /// <summary>Control messages waiting for a node, and the seconds until the next poll.</summary>
    public class MessageResponse {
        public int ttl;
        public string[] messages;
    }

    /// <summary>The channels a node may watch ("*" or a comma list) and its user streams.</summary>
    public class AllowedChannels {
        public string channels;
        public ClientUserStream[] user_streams;
    }

    public class ClientUserStream {
        public int id;
        public string name;
        public string uri;
        public string description;
        public string logo_url;
    }

    /// <summary>The sign-in answer; response_code 4 offers an update, 5 requires it.</summary>
    public class LoginResponse {
        public bool authenticated;
        public string message;
        public int response_code;
        public string update_url;
        public string update_md5;
        public string update_message;
        public string update_version;
    }

    public class SupportLogger {
        public string email;
        public string message;
        public byte[] log_data;
    }

    /// <summary>What every statistics event carries.</summary>
    public class BaseEvent {
        public string os_name;
        public string os_version;
        public string player_version;
        public string node_identifier;
        public string ip_address;
        public DateTime time_stamp;
    }

    public class LoginEvent : BaseEvent {
    }

    public class LogoutEvent : BaseEvent {
        public int duration;
    }

    public class StartSessionEvent : BaseEvent {
        public string session_identifier;
    }

    public class EndSessionEvent : StartSessionEvent {
        public int duration;
        public int auto_tweets;
        public int tweets;
    }

    public class StartChannelEvent : BaseEvent {
        public string session_identifier;
        public string channel_id;
        public string channel_name;
    }

    public class EndChannelEvent : StartChannelEvent {
        public int duration;
        public int whole_packets;
        public int reconstructed_packets;
        public int missing_packets;
        public int peer_packets;
        public int peer_bytes;
        public int cdn_packets;
        public int cdn_bytes;
    }

    public delegate void SendSupportLogCompletedEventHandler(object sender, SendSupportLogCompletedEventArgs e);

    public class LoginWithErrorHandlingCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;

        internal LoginWithErrorHandlingCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public LoginResponse Result {
            get {
                RaiseExceptionIfNecessary();
                return (LoginResponse)results[0];
            }
        }
    }

    public class SendSupportLogCompletedEventArgs : AsyncCompletedEventArgs {
        internal SendSupportLogCompletedEventArgs(Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
        }
    }

    /// <summary>
    /// Base of the arguments named by the delegates in WebservicesCode.cs for operations this
    /// client does not call.
    /// </summary>
    public class OperationCompletedEventArgs : AsyncCompletedEventArgs {
        internal OperationCompletedEventArgs() : base(null, false, null) {
        }
    }

    public class AddUserStreamCompletedEventArgs : OperationCompletedEventArgs { }
    public class AllowedChannelsCompletedEventArgs : OperationCompletedEventArgs { }
    public class BaseEventCompletedEventArgs : OperationCompletedEventArgs { }
    public class CheckVersionCompletedEventArgs : OperationCompletedEventArgs { }
    public class CreateUserStreamCompletedEventArgs : OperationCompletedEventArgs { }
    public class DestroyUserStreamCompletedEventArgs : OperationCompletedEventArgs { }
    public class GetMessagesCompletedEventArgs : OperationCompletedEventArgs { }
    public class GetNextMessageCompletedEventArgs : OperationCompletedEventArgs { }
    public class GetPublicKeyCompletedEventArgs : OperationCompletedEventArgs { }
    public class GetUserStreamsCompletedEventArgs : OperationCompletedEventArgs { }
    public class LoginCompletedEventArgs : OperationCompletedEventArgs { }
    public class RegisterCompletedEventArgs : OperationCompletedEventArgs { }
}
