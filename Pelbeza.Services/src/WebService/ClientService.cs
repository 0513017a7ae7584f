// The client's proxy of the product web service, written by hand (document/literal SOAP 1.1).
// XML namespace of every operation and data type: http://webservice.quasazo.example/
// (SOAPAction: that namespace followed by the operation name). The stand-in server in stubs/
// uses the same namespace.
namespace Pelbeza.Services.WebService {
    using System;
    using System.Threading;
    using System.Web.Services;
    using System.Web.Services.Protocols;

    /// <summary>
    /// Proxy of the web service: sign-in, allowed channels, control messages, statistics events and
    /// support logs. Url must be set before a call.
    /// </summary>
    [WebServiceBinding(Name = "ClientServiceSoap", Namespace = ClientService.Namespace)]
    public class ClientService : SoapHttpClientProtocol {

        public const string Namespace = "http://webservice.quasazo.example/";

        private SendOrPostCallback loginWithErrorHandlingOperationCompleted;
        private SendOrPostCallback sendSupportLogOperationCompleted;

        public event LoginWithErrorHandlingCompletedEventHandler LoginWithErrorHandlingCompleted;
        public event SendSupportLogCompletedEventHandler SendSupportLogCompleted;

        [SoapDocumentMethod(Namespace + "GetMessages", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public MessageResponse GetMessages(string nodeId) {
            return (MessageResponse)Invoke("GetMessages", new object[] { nodeId })[0];
        }

        [SoapDocumentMethod(Namespace + "AllowedChannels", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public AllowedChannels AllowedChannels(string nodeId) {
            return (AllowedChannels)Invoke("AllowedChannels", new object[] { nodeId })[0];
        }

        [SoapDocumentMethod(Namespace + "LoginWithErrorHandling", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public LoginResponse LoginWithErrorHandling(string login) {
            return (LoginResponse)Invoke("LoginWithErrorHandling", new object[] { login })[0];
        }

        /// <summary>
        /// login is the base64 of the UTF-8 "email password nodeId machineId version".
        /// </summary>
        public void LoginWithErrorHandlingAsync(string login, object userState) {
            if (loginWithErrorHandlingOperationCompleted == null) {
                loginWithErrorHandlingOperationCompleted = new SendOrPostCallback(OnLoginWithErrorHandlingOperationCompleted);
            }
            InvokeAsync("LoginWithErrorHandling", new object[] { login }, loginWithErrorHandlingOperationCompleted, userState);
        }

        private void OnLoginWithErrorHandlingOperationCompleted(object arg) {
            if (LoginWithErrorHandlingCompleted != null) {
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                LoginWithErrorHandlingCompleted(this, new LoginWithErrorHandlingCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod(Namespace + "SendStartSessionEvent", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public bool SendStartSessionEvent(StartSessionEvent evt) {
            return (bool)Invoke("SendStartSessionEvent", new object[] { evt })[0];
        }

        [SoapDocumentMethod(Namespace + "SendEndSessionEvent", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public bool SendEndSessionEvent(EndSessionEvent evt) {
            return (bool)Invoke("SendEndSessionEvent", new object[] { evt })[0];
        }

        [SoapDocumentMethod(Namespace + "SendStartChannelEvent", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public bool SendStartChannelEvent(StartChannelEvent evt) {
            return (bool)Invoke("SendStartChannelEvent", new object[] { evt })[0];
        }

        [SoapDocumentMethod(Namespace + "SendEndChannelEvent", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public bool SendEndChannelEvent(EndChannelEvent evt) {
            return (bool)Invoke("SendEndChannelEvent", new object[] { evt })[0];
        }

        [SoapDocumentMethod(Namespace + "SendLoginEvent", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public bool SendLoginEvent(LoginEvent evt) {
            return (bool)Invoke("SendLoginEvent", new object[] { evt })[0];
        }

        [SoapDocumentMethod(Namespace + "SendLogoutEvent", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public bool SendLogoutEvent(LogoutEvent evt) {
            return (bool)Invoke("SendLogoutEvent", new object[] { evt })[0];
        }

        [SoapDocumentMethod(Namespace + "SendSupportLog", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public void SendSupportLog(SupportLogger log) {
            Invoke("SendSupportLog", new object[] { log });
        }

        public void SendSupportLogAsync(SupportLogger log) {
            if (sendSupportLogOperationCompleted == null) {
                sendSupportLogOperationCompleted = new SendOrPostCallback(OnSendSupportLogOperationCompleted);
            }
            InvokeAsync("SendSupportLog", new object[] { log }, sendSupportLogOperationCompleted, null);
        }

        private void OnSendSupportLogOperationCompleted(object arg) {
            if (SendSupportLogCompleted != null) {
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                SendSupportLogCompleted(this, new SendSupportLogCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
    }
}
