/*
 * Holds one event's callback, exception callback, caller state, deleted flag and event type, with
 * the type starting as MmsOtherEvent; each property is a plain get and set over its field with no
 * checks.
 */
namespace MediaLib
{
    using System;

    internal class MmsEvent
    {
        private MMSEventQueue.MmsEventHandler handler;
        private MMSEventQueue.MmsExceptionHandler exceptionHandler;
        private object state;
        private bool isDeleted;
        private MmsEventType type;

        /// <summary>
        /// The other fields keep their defaults: handler, exception handler and state null,
        /// isDeleted false.
        /// </summary>
        public MmsEvent()
        {
            this.type = MmsEventType.MmsOtherEvent;
        }

        public MMSEventQueue.MmsEventHandler Handler
        {
            get
            {
                return this.handler;
            }
            set
            {
                this.handler = value;
            }
        }

        public MMSEventQueue.MmsExceptionHandler ExceptionHandler
        {
            get
            {
                return this.exceptionHandler;
            }
            set
            {
                this.exceptionHandler = value;
            }
        }

        public object State
        {
            get
            {
                return this.state;
            }
            set
            {
                this.state = value;
            }
        }

        /// <summary>
        /// A stored flag only; nothing in this class reads it or changes behaviour because of it.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                return this.isDeleted;
            }
            set
            {
                this.isDeleted = value;
            }
        }

        public MmsEventType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }
    }
}
