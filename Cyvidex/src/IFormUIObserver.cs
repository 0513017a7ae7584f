namespace Cyvidex
{
    /// <summary>
    /// Receives lifecycle callbacks from a form. The state argument is defined by the form that
    /// raises the callback.
    /// </summary>
    public interface IFormUIObserver
    {
        /// <summary>
        /// Notifies when the form is ready for any navigation. 
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormReady(object sender, object state);

        /// <summary>
        /// Notifies when the form has been closed
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormClosed(object sender, object state);


        /// <summary>
        /// Notifies when the zoom of the form is changed
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormZoomed(object sender, object state);

        /// <summary>
        /// Notifies when the mute of the form is changed
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormMuteChanged(object sender, object state);


        /// <summary>
        /// Notifies when the form is shown
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormShown(object sender, object state);

        /// <summary>
        /// Notifies when the form is hidden
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormHidden(object sender, object state);

        /// <summary>
        /// Notifies when the form's status of minimized and restored has been changed
        /// </summary>
        /// <param name="sender">Originator of the event</param>
        /// <param name="state">user defined state name</param>
        void OnFormWindowStateChanged(object sender, object state);

        /// <summary>
        /// Notifies when the Silverlight content in the form is ready.
        /// </summary>
        void OnFormSilverlightReady(object sender, object state);
    }
}
