namespace MediaLib
{
    /// <summary>
    /// Tags queued events so timer events can be cancelled apart from other work.
    /// </summary>
    enum MmsEventType
    {
        MmsTimerEvent = 0,
        MmsOtherEvent = 1
    }
}
