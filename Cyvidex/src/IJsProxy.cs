/*
 * Contract for running named JavaScript functions and registering COM objects under a name.
 */
namespace Cyvidex
{
    public interface IJsProxy
    {
        void JsExec(string fcnName, string args);
        void JsExec(string fcnName, object[] args);
        void JsRegisterCOMObject(string name, object obj);
        object CurrentCOMObject { get; }
    }
}
