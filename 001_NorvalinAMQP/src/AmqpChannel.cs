/*
 * Represents one AMQP channel over a shared connection. Each public request looks up the protocol
 * method definition and packs it into an argument array: channel, method, channel number,
 * parameters, body and headers. It then queues that array on a per-channel AsyncClient, with
 * _ChannelWrite as the action that encodes and sends the frames. _Init builds the state machine
 * that decides which queued requests may go out and how incoming frames are read: requests that
 * await a reply move the channel to waiting, a get moves it to getting, and deliveries pass
 * through two content-reading states. Incoming frames enter through FeedInput, and the state
 * behaviors turn each reply into the matching public event plus the pending request's
 * continuation, with _asyncClient._waitingAction as the shared record of that request. A message
 * is assembled in _deliveryFrame from its method, header and body frames before MessageEvent
 * fires.
 */
using System;
using System.Collections.Generic;
using Norvalin.HTML5.Util;
using Norvalin.HTML5;

namespace Norvalin.AMQP
{
    /// <summary>
    /// Instances are built internally by the connection, which gives each one its channel number.
    /// Every request method returns this, so calls can be chained. Results arrive through the
    /// events below and through optional continuations, not through return values.
    /// </summary>
    public class AmqpChannel
    {
        /// <summary>
        /// Prefix for every log line from any channel; log appends the per-instance id after the
        /// message.
        /// </summary>
        private static string logName = "AmqpChannel";
        /// <summary>
        /// Shared by all channels: each new instance takes the current value for its id and
        /// advances it by one. The first channel logs as [1], the next as [2], and so on.
        /// </summary>
        private static int nextId = 1;

        //Event Handling
        private AmqpEventHandler OpenHandler;
        /// <summary>
        /// Each of these fields holds the combined invocation list behind the public event of
        /// matching name. It is null while nobody is subscribed. The add and remove accessors
        /// replace it atomically, and the On methods read it once into a local before calling it.
        /// </summary>
        private AmqpEventHandler CloseHandler;
        private AmqpEventHandler DeclareExchangeHandler;
        private AmqpEventHandler DeclareQueueHandler;
        private AmqpEventHandler BindQueueHandler;
        private AmqpEventHandler ConsumeBasicHandler;
        private AmqpEventHandler CommitTxHandler;
        private AmqpEventHandler ErrorHandler;
        private AmqpEventHandler RollbackTxHandler;
        private AmqpEventHandler SelectTxHandler;
        private AmqpEventHandler MessageHandler;
        private AmqpEventHandler FlowHandler;
        private AmqpEventHandler UnbindQueueHandler;
        private AmqpEventHandler DeleteQueueHandler;
        private AmqpEventHandler DeleteExchangeHandler;
        private AmqpEventHandler CancelBasicHandler;
        private AmqpEventHandler GetBasicHandler;
        private AmqpEventHandler PurgeQueueHandler;
        private AmqpEventHandler RecoverBasicHandler;
        private AmqpEventHandler RejectBasicHandler;

        /// <summary>
        /// A channel close sent by the broker fires Error, then Close, answers close-ok and moves
        /// the state machine to closed; false is returned. Every other frame goes to the state
        /// machine. A delivery, a returned message or their content that the current state does
        /// not take is read without leaving that state, and true is returned.
        /// </summary>
        internal bool FeedInput(string input, object frame)
        {
            // The cast assumes every frame handed in is an AmqpFrame; any other object throws
            // InvalidCastException here, before any event or state change.
            AmqpFrame amqpFrame = (AmqpFrame)frame;
            // This check runs before the state machine sees the frame, so a broker close is
            // handled in every state, including waiting and the two reading states, none of whose
            // rules list it.
            if (amqpFrame.methodName == "closeChannel")
            {
                // The error event gets a new frame named error that shares the close frame's args,
                // so its subscribers see the broker's reply values. The original close frame goes
                // to CloseEvent right after. Error always fires before Close.
                AmqpFrame errorFrame = new AmqpFrame();
                errorFrame.methodName = "error";
                errorFrame.args = amqpFrame.args;
                OnError(errorFrame);
                OnClose(amqpFrame);
                // The broker's close is answered at once, and the channel takes no more requests.
                _ChannelWrite(this, new object[] { this, MethodLookup.LookupMethod("2041"), _id, new object[0], null, null });
                _asyncClient._stateMachine.EnterState("closed", input, frame);
                // false reports that the frame ended the channel instead of being matched by the
                // state machine.
                return false;
            }
            // fed tells whether the current state's rules accepted the input. When it is true,
            // nothing more is done here and that value is returned.
            bool fed = _asyncClient._stateMachine.FeedInput(input, frame);
            // Falls through only for a rejected content input. Example: in waiting, a
            // deliverBasicFrame is not in the rules, so fed is false and the branch below reads
            // it. A rejected frame of any other kind, such as an openOkChannelFrame arriving in
            // channelReady, returns false with nothing else done.
            if (fed || (input != "deliverBasicFrame" && input != "returnBasicFrame" && input != "headerFrame" && input != "bodyFrame"))
            {
                return fed;
            }
            // A delivery that comes while the channel waits for a reply is read without leaving
            // that state.
            if (input == "deliverBasicFrame" || input == "returnBasicFrame")
                DeliveryHandler(this, input, frame, null);
            else if (input == "headerFrame")
                ContentHeaderHandler(this, input, frame, null);
            else
                MessageBodyHandler(this, input, frame, null);
            // Content read outside the state machine still counts as handled, even though the
            // channel stays in its current state. A body read this way runs MessageBodyHandler and
            // so fires MessageEvent.
            return true;
        }

        /// <summary>
        /// Raised through OnOpen when GenericResponseHandler receives an openOkChannel reply,
        /// before the open request's continuation runs.
        /// </summary>
        public event AmqpEventHandler OpenEvent
        {
            // Lock-free subscribe. The loop takes a snapshot of the field, combines value into a
            // new list, and CompareExchange installs that list only if the field still holds the
            // snapshot. If another thread changed it meanwhile, CompareExchange returns the newer
            // list, the comparison fails, and the combine is retried on it, so no concurrent
            // subscription is lost. Adding null leaves the list as it was, because
            // Delegate.Combine ignores a null operand.
            add
            {
                AmqpEventHandler initialHandler = OpenHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref OpenHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            // Same retry loop as add, but using Delegate.Remove, which drops the last occurrence
            // of the handler. Removing a handler that was never added leaves the list unchanged,
            // and removing the only handler sets the field back to null.
            remove
            {
                AmqpEventHandler initialHandler = OpenHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref OpenHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Like every On method below, it reads the field once into a local, so a concurrent
        /// unsubscribe cannot turn it null between the check and the call. An exception from a
        /// subscriber is caught and only its message is logged. A multicast call stops at the first
        /// throw, so later subscribers in the list are not called for that frame.
        /// </summary>
        private void OnOpen(AmqpFrame frame)
        {
            log("Firing Open Event");
            AmqpEventHandler handler = OpenHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Open Event: " + exc.Message);
                }
            }

        }

        /// <summary>
        /// Raised via OnClose by FeedInput on a broker close, and by GenericResponseHandler on a
        /// closeOkChannel reply. GetEmptyResponseHandler and ChannelClosedHandler call the
        /// CloseHandler list directly, outside OnClose, so those calls have neither its log line
        /// nor its exception catch.
        /// </summary>
        public event AmqpEventHandler CloseEvent
        {
            // The same compare-and-swap loop as OpenEvent, applied to CloseHandler; the event
            // accessors below all repeat this pattern on their own field.
            add
            {
                AmqpEventHandler initialHandler = CloseHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref CloseHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = CloseHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref CloseHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Receives the broker's close frame from FeedInput or the close-ok reply from
        /// GenericResponseHandler. In both cases the event args carry the frame with null content
        /// properties.
        /// </summary>
        private void OnClose(AmqpFrame frame)
        {
            log("Firing Close Event");
            AmqpEventHandler handler = CloseHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Close Event: " + exc.Message);
                }


            }

        }

        /// <summary>
        /// Raised by a declareOkExchange reply. A declare sent with noWait set gets no such reply
        /// from the broker, so this event does not fire for it.
        /// </summary>
        public event AmqpEventHandler DeclareExchangeEvent
        {
            add
            {
                AmqpEventHandler initialHandler = DeclareExchangeHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeclareExchangeHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = DeclareExchangeHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeclareExchangeHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Runs before the declare request's continuation, both fed the same reply frame.
        /// </summary>
        private void OnDeclareExchange(AmqpFrame frame)
        {
            log("Firing DeclareExchange Event");
            AmqpEventHandler handler = DeclareExchangeHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in DeclareExchange Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a declareOkQueue reply; the event args wrap that reply frame, whose args carry
        /// the broker's answer to the declare.
        /// </summary>
        public event AmqpEventHandler DeclareQueueEvent
        {
            add
            {
                AmqpEventHandler initialHandler = DeclareQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeclareQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = DeclareQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeclareQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Called from GenericResponseHandler only for a declareOkQueue method name.
        /// </summary>
        private void OnDeclareQueue(AmqpFrame frame)
        {
            log("Firing DeclareQueue Event");
            AmqpEventHandler handler = DeclareQueueHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in DeclareQueue Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a bindOkQueue reply; a bind sent with noWait set returns to channelReady
        /// through the nowait action instead, and this event does not fire.
        /// </summary>
        public event AmqpEventHandler BindQueueEvent
        {
            add
            {
                AmqpEventHandler initialHandler = BindQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref BindQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = BindQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref BindQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Called from GenericResponseHandler for a bindOkQueue reply, ahead of the bind's
        /// continuation.
        /// </summary>
        private void OnBindQueue(AmqpFrame frame)
        {
            log("Firing BindQueue Event");
            AmqpEventHandler handler = BindQueueHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in BindQueue Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a consumeOkBasic reply, which only confirms the consumer; the messages it
        /// receives arrive later through MessageEvent.
        /// </summary>
        public event AmqpEventHandler ConsumeEvent
        {
            add
            {
                AmqpEventHandler initialHandler = ConsumeBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref ConsumeBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = ConsumeBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref ConsumeBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Called for consumeOkBasic; it does not itself start delivery handling, which comes from
        /// later deliverBasicFrame inputs.
        /// </summary>
        private void OnConsumeBasic(AmqpFrame frame)
        {
            log("Firing Consume Event");
            AmqpEventHandler handler = ConsumeBasicHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Consume Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a commitOkTx reply to CommitTx.
        /// </summary>
        public event AmqpEventHandler CommitTransactionEvent
        {
            add
            {
                AmqpEventHandler initialHandler = CommitTxHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref CommitTxHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = CommitTxHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref CommitTxHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the commit request's continuation.
        /// </summary>
        private void OnCommitTransaction(AmqpFrame frame)
        {
            log("Firing CommitTransaction Event");
            AmqpEventHandler handler = CommitTxHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in CommitTransaction Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// FeedInput raises it when the broker closes the channel, always before CloseEvent for the
        /// same close.
        /// </summary>
        public event AmqpEventHandler ErrorEvent
        {
            add
            {
                AmqpEventHandler initialHandler = ErrorHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref ErrorHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = ErrorHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref ErrorHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// The frame received here is the error frame built in FeedInput, named error and carrying
        /// the close frame's args.
        /// </summary>
        private void OnError(AmqpFrame frame)
        {
            log("Firing Error Event");
            AmqpEventHandler handler = ErrorHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Error Event: " + exc.Message);
                }
            }
        }

        private void OnError(AmqpEventArgs args)
        {
            log("Firing Error Event");
            AmqpEventHandler handler = ErrorHandler;
            if (handler != null)
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Error Event: " + exc.Message);
                }
            }
        }


        /// <summary>
        /// Raised by a rollbackOkTx reply to RollbackTx.
        /// </summary>
        public event AmqpEventHandler RollbackTransactionEvent
        {
            add
            {
                AmqpEventHandler initialHandler = RollbackTxHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref RollbackTxHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = RollbackTxHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref RollbackTxHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the rollback request's continuation.
        /// </summary>
        private void OnRollbackTransaction(AmqpFrame frame)
        {
            log("Firing RollbackTransaction Event");
            AmqpEventHandler handler = RollbackTxHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in RollbackTransaction Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a selectOkTx reply to SelectTx.
        /// </summary>
        public event AmqpEventHandler SelectTransactionEvent
        {
            add
            {
                AmqpEventHandler initialHandler = SelectTxHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref SelectTxHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = SelectTxHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref SelectTxHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the select request's continuation.
        /// </summary>
        private void OnSelectTransaction(AmqpFrame frame)
        {
            log("Firing SelectTransaction Event");
            AmqpEventHandler handler = SelectTxHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in SelectTransaction Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// MessageBodyHandler calls this list directly once per complete message, passing the
        /// method frame's args, the body and the header's content properties. OnMessage raises it
        /// only when a reply frame named body reaches GenericResponseHandler.
        /// </summary>
        public event AmqpEventHandler MessageEvent
        {
            add
            {
                AmqpEventHandler initialHandler = MessageHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref MessageHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = MessageHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref MessageHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Used only by GenericResponseHandler's body case; ordinary deliveries bypass this wrapper
        /// and its exception catch.
        /// </summary>
        private void OnMessage(AmqpFrame frame)
        {
            log("Firing Message Event");
            AmqpEventHandler handler = MessageHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Message Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a flowOkChannel reply to FlowChannel.
        /// </summary>
        public event AmqpEventHandler FlowEvent
        {
            add
            {
                AmqpEventHandler initialHandler = FlowHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref FlowHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = FlowHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref FlowHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the flow request's continuation.
        /// </summary>
        private void OnFlow(AmqpFrame frame)
        {
            log("Firing Flow Event");
            AmqpEventHandler handler = FlowHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Flow Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by an unbindOkQueue reply; UnbindQueue never sends noWait, so every unbind that
        /// gets an answer fires it.
        /// </summary>
        public event AmqpEventHandler UnbindQueueEvent
        {
            add
            {
                AmqpEventHandler initialHandler = UnbindQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref UnbindQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = UnbindQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref UnbindQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Called from GenericResponseHandler for an unbindOkQueue reply.
        /// </summary>
        private void OnUnbind(AmqpFrame frame)
        {
            log("Firing UnbindQueue Event");
            AmqpEventHandler handler = UnbindQueueHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in UnbindQueue Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a deleteOkQueue reply; a delete sent with noWait set does not fire it.
        /// </summary>
        public event AmqpEventHandler DeleteQueueEvent
        {
            add
            {
                AmqpEventHandler initialHandler = DeleteQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeleteQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = DeleteQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeleteQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the delete request's continuation.
        /// </summary>
        private void OnDeleteQueue(AmqpFrame frame)
        {
            log("Firing DeleteQueue Event");
            AmqpEventHandler handler = DeleteQueueHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in DeleteQueue Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a deleteOkExchange reply.
        /// </summary>
        public event AmqpEventHandler DeleteExchangeEvent
        {
            add
            {
                AmqpEventHandler initialHandler = DeleteExchangeHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeleteExchangeHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = DeleteExchangeHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref DeleteExchangeHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the exchange delete's continuation.
        /// </summary>
        private void OnDeleteExchange(AmqpFrame frame)
        {
            log("Firing DeleteExchange Event");
            AmqpEventHandler handler = DeleteExchangeHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in DeleteExchange Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a cancelOkBasic reply to CancelBasic.
        /// </summary>
        public event AmqpEventHandler CancelEvent
        {
            add
            {
                AmqpEventHandler initialHandler = CancelBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref CancelBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = CancelBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref CancelBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the cancel request's continuation.
        /// </summary>
        private void OnCancelBasic(AmqpFrame frame)
        {
            log("Firing Cancel Event");
            AmqpEventHandler handler = CancelBasicHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Cancel Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Fires when a get returns a message: MessageBodyHandler raises it after the body arrives,
        /// and GenericResponseHandler raises it for a getOkBasic reply that reaches waiting. An
        /// empty queue completes the get through its continuation, without this event.
        /// </summary>
        public event AmqpEventHandler GetEvent
        {
            add
            {
                AmqpEventHandler initialHandler = GetBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref GetBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = GetBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref GetBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Raised with the assembled frame that carries the getOk args and the message body.
        /// </summary>
        private void OnGetBasic(AmqpFrame frame)
        {
            log("Firing Get Event");
            AmqpEventHandler handler = GetBasicHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Get Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a purgeOkQueue reply; a purge sent with noWait set does not fire it.
        /// </summary>
        public event AmqpEventHandler PurgeQueueEvent
        {
            add
            {
                AmqpEventHandler initialHandler = PurgeQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref PurgeQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = PurgeQueueHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref PurgeQueueHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the purge request's continuation.
        /// </summary>
        private void OnPurgeQueue(AmqpFrame frame)
        {
            log("Firing PurgeQueue Event");
            AmqpEventHandler handler = PurgeQueueHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in PurgeQueue Event: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Raised by a recoverOkBasic reply to RecoverBasic.
        /// </summary>
        public event AmqpEventHandler RecoverEvent
        {
            add
            {
                AmqpEventHandler initialHandler = RecoverBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref RecoverBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = RecoverBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref RecoverBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        /// <summary>
        /// Fired before the recover request's continuation.
        /// </summary>
        private void OnRecoverBasic(AmqpFrame frame)
        {
            log("Firing Recover Event");
            AmqpEventHandler handler = RecoverBasicHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Recover Event: " + exc.Message);
                }
            }
        }

        public event AmqpEventHandler RejectEvent
        {
            add
            {
                AmqpEventHandler initialHandler = RejectBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Combine(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref RejectBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
            remove
            {
                AmqpEventHandler initialHandler = RejectBasicHandler;
                AmqpEventHandler desiredHandler;
                do
                {
                    desiredHandler = initialHandler;
                    AmqpEventHandler newHandler = (AmqpEventHandler)Delegate.Remove(desiredHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange(ref RejectBasicHandler, newHandler, desiredHandler);
                }
                while (initialHandler != desiredHandler);
            }
        }

        private void OnRejectBasic(AmqpFrame frame)
        {
            log("Firing Reject Event");
            AmqpEventHandler handler = RejectBasicHandler;
            if (handler != null)
            {
                try
                {
                    AmqpEventArgs args = new AmqpEventArgs(frame, null);
                    handler(this, args);
                }
                catch (Exception exc)
                {
                    log("Unhandled exception in Reject Event: " + exc.Message);
                }
            }
        }


        /// <summary>
        /// Each channel owns its own AsyncClient, so its action queue, waiting action and state
        /// machine are not shared with other channels.
        /// </summary>
        private AsyncClient _asyncClient = new AsyncClient();
        /// <summary>
        /// Channel number given by the connection. It is written into every outgoing frame by
        /// _ChannelWrite, which casts it to short.
        /// </summary>
        private int _id = 0;
        /// <summary>
        /// The owning connection: its socket carries every frame this channel sends, and its
        /// _readyState decides whether open, declare, bind and consume requests are queued at all.
        /// </summary>
        private AmqpClient _connection = null;
        /// <summary>
        /// Holds the method frame of the message being read (a deliver, getOk or return) until its
        /// header and body arrive. It starts as an empty frame, so MessageBodyHandler can read
        /// methodName even before any method frame came.
        /// </summary>
        private AmqpFrame _deliveryFrame = new AmqpFrame();
        private bool isFlowOn = true;
        /// <summary>
        /// Instance number used only in log lines; it is unrelated to the protocol channel number
        /// _id.
        /// </summary>
        private int id = nextId++;

        //Asynchronous channel constructor
        internal AmqpChannel(int id, AmqpClient connection, AmqpEventHandler continuation)
        {
            _id = id;
            _connection = connection;
            // The async client is initialised before _Init registers its states, since _Init adds
            // them straight to _asyncClient._stateMachine.
            _asyncClient.InitAsyncClient();
            // The continuation reaches only OpenChannel, and only when the connection is already
            // open.
            _Init(continuation, null);
        }

        /// <summary>
        /// Registers seven states, each with a list of rules and two behaviors passed in order to
        /// AddState. Every rule maps a set of input names to a target state. Queued actions appear
        /// with Action appended to the action name, and incoming frames with Frame appended to the
        /// method name. So declareExchange is matched as declareExchangeAction, and its reply as
        /// declareOkExchangeFrame.
        /// </summary>
        private void _Init(AmqpEventHandler continuation, AmqpEventHandler error)
        {
            // State machine definition

            // ready state
            List<Rules> list;
            // channelReady, first rule: every request whose reply must be awaited moves the
            // channel to waiting.
            Rules newConstraint = new Rules();
            list = new List<Rules>();
            newConstraint.inputs = new string[] { 
                "openChannelAction", 
                "closeChannelAction",  
                "consumeBasicAction",
                "flowChannelAction", 
                "declareExchangeAction", 
                "declareQueueAction", 
                "bindQueueAction", 
                "unbindQueueAction", 
                "deleteQueueAction", 
                "deleteExchangeAction", 
                "purgeQueueAction", 
                "cancelBasicAction", 
                "selectTxAction", 
                "commitTxAction", 
                "rollbackTxAction",
                "qosBasicAction",
                "recoverBasicAction"
            };
            // waiting lists no request actions except nowaitAction. So once one of these goes out,
            // no further queued request can match until a reply or a nowait action brings the
            // channel back.
            newConstraint.targetState = "waiting";
            list.Add(newConstraint);

            // Requests the broker does not answer keep the channel in channelReady, so several
            // publishes, acks or rejects can follow each other.
            newConstraint = new Rules();
            newConstraint.inputs = new string[] { "publishBasicAction",
                "ackBasicAction",
                "rejectBasicAction",
                "flowOkChannelAction",
                "closeOkChannelAction",
            };
            newConstraint.targetState = "channelReady";
            list.Add(newConstraint);

            // A get has its own state because its answer is either getOk followed by content, or
            // getEmpty.
            newConstraint = new Rules();
            newConstraint.inputs = new string[] { "getBasicAction"  
            };
            newConstraint.targetState = "getting";
            list.Add(newConstraint);

            // A consumer delivery can start while ready; its header and body are then read in the
            // two reading states.
            newConstraint = new Rules();
            newConstraint.inputs = new string[] { "deliverBasicFrame" };

            newConstraint.targetState = "readingContentHeader";
            list.Add(newConstraint);
            // AdvanceActionsHandler, channelReady's first behavior, calls ProcessActions so queued
            // actions move on. TxCheckingHandler, the second, does nothing.
            _asyncClient._stateMachine.AddState("channelReady", list, new StateBehavior(this.AdvanceActionsHandler), new StateBehavior(this.TxCheckingHandler));

            // Getting state
            list = new List<Rules>();

            // getOk leads into header reading, the same path a consumer delivery takes after its
            // method frame.
            newConstraint = new Rules();
            newConstraint.inputs = new string[] { "getOkBasicFrame" };
            newConstraint.targetState = "readingContentHeader";
            list.Add(newConstraint);

            // An empty queue ends the get at once and returns to ready.
            newConstraint = new Rules();
            newConstraint.inputs = new string[] { "getEmptyBasicFrame" };
            newConstraint.targetState = "channelReady";
            list.Add(newConstraint);

            // A close while waiting on a get moves to closing.
            newConstraint = new Rules();
            newConstraint.inputs = new string[] { "closeChannelFrame" };
            newConstraint.targetState = "closing";
            list.Add(newConstraint);

            // getting shares RegisterSynchronousRequest with waiting, and GetEmptyResponseHandler
            // handles its outcomes.
            _asyncClient._stateMachine.AddState("getting", list, new StateBehavior(this.RegisterSynchronousRequest), new StateBehavior(this.GetEmptyResponseHandler));

            // Waiting state
            newConstraint = new Rules();
            list = new List<Rules>();
            // Any reply frame in this list, or the nowait action queued after a noWait request,
            // returns the channel to channelReady. The rule does not check that the reply matches
            // the request that is pending.
            newConstraint.inputs = new string[] { "openOkChannelFrame", 
                "closeOkChannelFrame", 
                "flowOkChannelFrame", 
                "declareOkExchangeFrame", 
                "declareOkQueueFrame", 
                "bindOkQueueFrame",
                "unbindOkQueueFrame",
                "deleteOkQueueFrame",
                "deleteOkExchangeFrame",
                "purgeOkQueueFrame",
                "cancelOkBasicFrame",
                "commitOkTxFrame",
                "rollbackOkTxFrame",
                "selectOkTxFrame",
                "getOkBasicFrame",
                "getEmptyBasicFrame",
                "consumeOkBasicFrame",
                "qosOkBasicFrame",
                "recoverOkBasicFrame",
                "nowaitAction" };
            newConstraint.targetState = "channelReady";
            list.Add(newConstraint);
            // RegisterSynchronousRequest records the pending request, and GenericResponseHandler
            // dispatches the reply to its event and continuation.
            _asyncClient._stateMachine.AddState("waiting", list, new StateBehavior(this.RegisterSynchronousRequest), new StateBehavior(this.GenericResponseHandler));

            // Reading content header state
            newConstraint = new Rules();
            list = new List<Rules>();
            // Only a header frame is accepted here; the method frame was already stored in
            // _deliveryFrame by DeliveryHandler.
            newConstraint.inputs = new string[] { "headerFrame" };
            newConstraint.targetState = "readingContentBody";
            list.Add(newConstraint);
            // DeliveryHandler stores the method frame; ContentHeaderHandler copies the header's
            // properties onto it.
            _asyncClient._stateMachine.AddState("readingContentHeader", list, new StateBehavior(this.DeliveryHandler), new StateBehavior(this.ContentHeaderHandler));

            // Reading content body state
            newConstraint = new Rules();
            list = new List<Rules>();
            // A single body frame completes the message and returns to channelReady, so each
            // message's content is read as one body frame.
            newConstraint.inputs = new string[] { "bodyFrame" };
            newConstraint.targetState = "channelReady";
            list.Add(newConstraint);
            // MessageBodyHandler joins the body with the stored method frame and fires the events.
            _asyncClient._stateMachine.AddState("readingContentBody", list, new StateBehavior(this.DefaultBehaviorHandler), new StateBehavior(this.MessageBodyHandler));

            // Closing state
            newConstraint = new Rules();
            list = new List<Rules>();
            // closing advances only when the channel's own close-ok action is taken.
            newConstraint.inputs = new string[] { "closeOkChannelAction" };
            newConstraint.targetState = "closed";
            list.Add(newConstraint);
            // GenericErrorHandler, closing's first behavior, throws.
            _asyncClient._stateMachine.AddState("closing", list, new StateBehavior(this.GenericErrorHandler), new StateBehavior(this.DefaultBehaviorHandler));

            // closed state
            newConstraint = new Rules();
            list = new List<Rules>();
            // closed lists only the placeholder input na, with an empty target, so no frame or
            // action moves the channel out of it.
            newConstraint.inputs = new string[] { "na" };
            newConstraint.targetState = "";
            list.Add(newConstraint);
            // ChannelClosedHandler queues close-ok and calls the CloseEvent subscribers.
            _asyncClient._stateMachine.AddState("closed", list, new StateBehavior(this.DefaultBehaviorHandler), new StateBehavior(this.ChannelClosedHandler));

            // If the connection is already open, then we can open our channel now.
            if (_connection._readyState == AmqpClient.OPEN)
            {
                // The open request is queued only when the connection's _readyState is OPEN.
                // Otherwise the internal OpenChannel() overload opens the channel with no
                // continuation.
                OpenChannel(continuation);
            }
        }

        /**
 * Called when no other handler is called for a state
 */
        private void DefaultBehaviorHandler(object context, string input, object args, string stateName)
        {
        }

        /// <summary>
        /// Registered as channelReady's second behavior; it takes no action.
        /// </summary>
        private void TxCheckingHandler(object context, string input, object args, string stateName)
        {
        }

        /**
         *  Opens the AMQP channel (synchronous method)
         **/
        private AmqpChannel OpenChannel(AmqpEventHandler callback)
        {
            // A single argument: the empty string sent in the open method's reserved field.
            object[] parameters = new object[] { "" };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "openChannel";
            // method_id is the key MethodLookup resolves to the method definition used for
            // encoding and for the synchronous flag.
            string method_id = "2010";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);

            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // The channel is put in channelReady before the open is queued. openChannelAction then
            // matches channelReady's first rule and moves the channel to waiting until openOk
            // arrives.
            _asyncClient._stateMachine.EnterState("channelReady", "", null);
            // The callback becomes the action's continuation, which GenericResponseHandler calls
            // after OpenEvent with a null sender. The error slot is null.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);

            return this;
        }

        /// <summary>
        /// Queues the open with no continuation, so only OpenEvent reports its success.
        /// </summary>
        internal AmqpChannel OpenChannel()
        {
            OpenChannel(null);
            return this;
        }


        /// <summary>
        /// Sends channel.flow with the active flag and waits in waiting for flowOk, which fires
        /// FlowEvent and then the callback.
        /// </summary>
        public AmqpChannel FlowChannel(bool active, AmqpEventHandler callback)
        {
            isFlowOn = active;
            object[] parameters = new object[] { active };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string method_id = "2020";
            string actionName = "flowChannel";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel FlowChannel(bool active)
        {
            FlowChannel(active, null);
            return this;
        }

        /**
         *  Acknowledges a flow change on the AMQP channel.
         **/
        public AmqpChannel FlowOkChannel(bool active, AmqpEventHandler callback)
        {
            // flowOkChannelAction keeps the channel in channelReady, so this answer to the broker
            // does not wait for a reply.
            object[] parameters = new object[] { active };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "flowOkChannel";
            string method_id = "2021";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel FlowOkChannel(bool active)
        {
            FlowOkChannel(active, null);
            return this;
        }

        /**
         *  Closes an AMQP channel.  
         **/
        public AmqpChannel CloseChannel(int replyCode, string replyText, int classId, int methodId, AmqpEventHandler callback)
        {
            // Written in channel.close's field order: reply code, reply text, then the class id
            // and method id of the method that caused the close.
            object[] parameters = new object[] { replyCode, replyText, classId, methodId };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "closeChannel";
            string method_id = "2040";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // Moves the channel to waiting; the broker's closeOk reply fires CloseEvent and then
            // the callback.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel CloseChannel(int replyCode, string replyText, int classId, int methodId)
        {
            CloseChannel(replyCode, replyText, classId, methodId, null);
            return this;
        }

        /**
        * Acknowledges that an AMQP channel has been closed (synchronous method).
        **/
        private AmqpChannel CloseOkChannel(AmqpEventHandler callback)
        {
            // close-ok carries no arguments. Its action moves a channel in closing to closed, and
            // leaves a channel in channelReady where it is.
            object[] parameters = new object[] {  };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "closeOkChannel";
            string method_id = "2041";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Public entry with no continuation; ChannelClosedHandler uses it too.
        /// </summary>
        public AmqpChannel CloseOkChannel()
        {
            CloseOkChannel(null);
            return this;
        }

        /* AMQP Channel Class API methods */

        /**
         *  Declares to the broker that an exchange exists.  
         **/
        public AmqpChannel DeclareExchange(string exchange, string type, bool passive, bool durable, bool noWait, AmqpArguments arguments, AmqpEventHandler callback)
        {
            // The leading 0 fills exchange.declare's reserved field. The two false values after
            // durable are sent for the auto-delete and internal flags, which this method does not
            // expose.
            object[] parameters = new object[] { 0, exchange, type, passive, durable, false, false, noWait, arguments };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "declareExchange";
            string method_id = "4010";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // hasNoWait becomes true only when the looked-up definition lists a parameter named
            // noWait. The nowait action further down needs both this and the caller's noWait.
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // When the connection's _readyState is not OPEN, the declare is not queued at all. The
            // nowait action below is still queued when noWait is set.
            if (_connection._readyState == AmqpClient.OPEN)
                _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            // Example: with noWait true, declareExchange and then nowait are queued. The first
            // moves channelReady to waiting; the second matches waiting's nowaitAction rule and
            // returns to channelReady, since the broker sends no declareOk. Because the nowait
            // action has no AsyncAction, nothing is written for it.
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }

            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel DeclareExchange(string exchange, string type, bool passive, bool durable, bool noWait, AmqpArguments arguments)
        {
            DeclareExchange(exchange, type, passive, durable, noWait, arguments, null);
            return this;
        }

        /**
         *  AMQP deleteExchange method.  
         **/
        public AmqpChannel DeleteExchange(string exchange, bool ifUnused, bool noWait, AmqpEventHandler callback)
        {
            // Sent in exchange.delete's field order, with 0 in the reserved field.
            object[] parameters = new object[] { 0, exchange, ifUnused, noWait };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "deleteExchange";
            string method_id = "4020";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // The same noWait scan as DeclareExchange, run against the delete definition.
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Unlike the declare, bind and consume methods, this is queued whatever the
            // connection's _readyState.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            // With noWait set, the nowait action lets the channel leave waiting without a
            // deleteOk.
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel DeleteExchange(string exchange, bool ifUnused, bool noWait)
        {
            DeleteExchange(exchange, ifUnused, noWait, null);
            return this;
        }


        /**
         *  Declares to the broker that a queue exists.  
         **/
        public AmqpChannel DeclareQueue(string queue, bool passive, bool durable, bool exclusive, bool autoDelete, bool noWait, AmqpArguments arguments, AmqpEventHandler callback)
        {
            // Sent in queue.declare's field order, with 0 in the reserved field.
            object[] parameters = new object[] { 0, queue, passive, durable, exclusive, autoDelete, noWait, arguments };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "declareQueue";
            string method_id = "5010";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // Scans the declare-queue definition for a noWait parameter, as in DeclareExchange.
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Queued only while the connection's _readyState is OPEN, as with DeclareExchange.
            if (_connection._readyState == AmqpClient.OPEN)
                _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            // With noWait set, no declareOk comes; the nowait action returns the channel to
            // channelReady instead.
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel DeclareQueue(string queue, bool passive, bool durable, bool exclusive, bool autoDelete, bool noWait, AmqpArguments arguments)
        {
            DeclareQueue(queue, passive, durable, exclusive, autoDelete, noWait, arguments, null);
            return this;
        }

        /**
         *  Binds a queue to an exchange.  
         **/
        public AmqpChannel BindQueue(string queue, string exchange, string routingKey, bool noWait, AmqpArguments arguments, AmqpEventHandler callback)
        {
            // Sent in queue.bind's field order: reserved 0, queue, exchange, routing key, noWait,
            // arguments.
            object[] parameters = new object[] { 0, queue, exchange, routingKey, noWait, arguments };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "bindQueue";
            string method_id = "5020";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Queued only while the connection's _readyState is OPEN, as with DeclareExchange.
            if (_connection._readyState == AmqpClient.OPEN)
                _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            // Only queued when noWait is set and the definition has the parameter; otherwise the
            // channel stays in waiting until bindOk.
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel BindQueue(string queue, string exchange, string routingKey, bool noWait, AmqpArguments arguments)
        {
            BindQueue(queue, exchange, routingKey, noWait, arguments, null);
            return this;
        }

        /**
         *  Unbind a binding between a queue and an exchange.  (synchronous method)
         **/
        public AmqpChannel UnbindQueue(string queue, string exchange, string routingKey, AmqpArguments arguments, AmqpEventHandler callback)
        {
            // queue.unbind has no noWait field, so no nowait action follows and the channel always
            // waits for unbindOk.
            object[] parameters = new object[] { 0, queue, exchange, routingKey, arguments };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "unbindQueue";
            string method_id = "5050";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // Queued whatever the connection's _readyState; the reply fires UnbindQueueEvent and
            // then the callback.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel UnbindQueue(string queue, string exchange, string routingKey, AmqpArguments arguments)
        {
            UnbindQueue(queue, exchange, routingKey, arguments, null);
            return this;
        }

        /**
         *  Purges a queue. 
         **/
        public AmqpChannel PurgeQueue(string queue, bool noWait, AmqpEventHandler callback)
        {
            // Reserved 0, queue name and noWait, in queue.purge's order.
            object[] parameters = new object[] { 0, queue, noWait };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "purgeQueue";
            string method_id = "5030";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Queued whatever the connection's _readyState; purgeOk fires PurgeQueueEvent unless
            // noWait is set.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel PurgeQueue(string queue, bool noWait)
        {
            PurgeQueue(queue, noWait, null);
            return this;
        }

        /**
         *  Deletes a queue.  
         **/
        public AmqpChannel DeleteQueue(string queue, bool ifUnused, bool ifEmpty, bool noWait, AmqpEventHandler callback)
        {
            // Reserved 0, queue, ifUnused, ifEmpty and noWait, in queue.delete's order.
            object[] parameters = new object[] { 0, queue, ifUnused, ifEmpty, noWait };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "deleteQueue";
            string method_id = "5040";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Queued whatever the connection's _readyState, followed by the nowait action when
            // noWait applies.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel DeleteQueue(string queue, bool ifUnused, bool ifEmpty, bool noWait)
        {
            DeleteQueue(queue, ifUnused, ifEmpty, noWait, null);
            return this;
        }

        /* AMQP Basic Class API methods */


        /**
         *  Configures quality of service.  
         **/
        public AmqpChannel QosBasic(int prefetchSize, int prefetchCount, bool global, AmqpEventHandler callback)
        {
            // There is no reserved field here: prefetch size, prefetch count and the global flag.
            object[] parameters = new object[] { prefetchSize, prefetchCount, global };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "qosBasic";
            string method_id = "6010";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // qosBasicAction moves the channel to waiting. The qosOk reply returns it to
            // channelReady and runs the callback, but fires no event.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);

            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel QosBasic(int prefetchSize, int prefetchCount, bool global)
        {
            QosBasic(prefetchSize, prefetchCount, global, null);
            return this;
        }

        /**
         *  Starts a queue consumer.  
         **/
        public AmqpChannel ConsumeBasic(string queue, string consumerTag, bool noLocal, bool noAck, bool exclusive, bool noWait, AmqpArguments arguments, AmqpEventHandler callback)
        {
            // Sent in basic.consume's field order, with 0 in the reserved field before the queue
            // name.
            object[] parameters = new object[] { 0, queue, consumerTag, noLocal, noAck, exclusive, noWait, arguments };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "consumeBasic";
            string method_id = "6020";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // Scans the consume definition for a noWait parameter, as the declare methods do.
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Queued only while the connection's _readyState is OPEN. A consumer started this way
            // leads to deliverBasicFrame inputs in channelReady.
            if (_connection._readyState == AmqpClient.OPEN)
                _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            // With noWait set, no consumeOk arrives and ConsumeEvent does not fire; deliveries
            // still come.
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel ConsumeBasic(string queue, string consumerTag, bool noLocal, bool noAck, bool exclusive, bool noWait, AmqpArguments arguments)
        {
            ConsumeBasic(queue, consumerTag, noLocal, noAck, exclusive, noWait, arguments, null);
            return this;
        }

        /**
         *  Cancels a consumer.  
         **/
        public AmqpChannel CancelBasic(string consumerTag, bool noWait, AmqpEventHandler callback)
        {
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            // basic.cancel has no reserved field, so the parameters start with the consumer tag.
            object[] parameters = new object[] { consumerTag, noWait };
            string actionName = "cancelBasic";
            string method_id = "6030";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            bool hasNoWait = false;
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string paramName = method.allParameters[i].name;
                if (paramName == "noWait")
                {
                    hasNoWait = true;
                    break;
                }
            }
            // Queued whatever the connection's _readyState; cancelOk fires CancelEvent unless
            // noWait applies.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            if (hasNoWait) if (noWait) { _asyncClient._EnqueueAction("nowait", null, null, null, null); }
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel CancelBasic(string consumerTag, bool noWait)
        {
            CancelBasic(consumerTag, noWait, null);
            return this;
        }

        /**
         *  Publishes a message.  
         **/
        internal AmqpChannel PublishBasic(ByteBuffer body, Dictionary<string, object> headers, string exchange, string routingKey, bool mandatory, bool immediate, AmqpEventHandler callback)
        {
            // The publish fields: reserved 0, exchange, routing key, mandatory, immediate. The
            // body and headers travel in args slots four and five, which _ChannelWrite turns into
            // header and body frames.
            object[] parameters = new object[] { 0, exchange, routingKey, mandatory, immediate };
            string actionName = "publishBasic";
            string method_id = "6040";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // publishBasicAction keeps the channel in channelReady, so publishes do not wait on
            // any reply.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        internal AmqpChannel PublishBasic(ByteBuffer body, Dictionary<string, object> headers, string exchange, string routingKey, bool mandatory, bool immediate)
        {
            PublishBasic(body, headers, exchange, routingKey, mandatory, immediate, null);
            return this;
        }

        /// <summary>
        /// Passes null as the callback to the overload below.
        /// </summary>
        public AmqpChannel PublishBasic(ByteBuffer body, AmqpProperties properties, string exchange, string routingKey, bool mandatory, bool immediate)
        {
            return PublishBasic(body, properties, exchange, routingKey, mandatory, immediate, null);
        }

        public AmqpChannel PublishBasic(ByteBuffer body, AmqpProperties properties, string exchange, string routingKey, bool mandatory, bool immediate, AmqpEventHandler callback)
        {
            // A null properties object becomes an empty dictionary, so the header frame is still
            // written, with no properties.
            Dictionary<string, object> Props = properties != null ? properties.Properties : new Dictionary<string, object>();
            return PublishBasic(body, Props, exchange, routingKey, mandatory, immediate, callback);
        }

        /**
         *  Gets a single message from a queue. 
         **/
        public AmqpChannel GetBasic(string queue, bool noAck, AmqpEventHandler callback)
        {
            // Reserved 0, queue name and the noAck flag.
            object[] parameters = new object[] { 0, queue, noAck };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "getBasic";
            string method_id = "6070";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // getBasicAction moves the channel to getting. The callback later runs from
            // GetEmptyResponseHandler with sender getBasic, or from MessageBodyHandler with this
            // channel as sender once the body arrives.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel GetBasic(string queue, bool noAck)
        {
            GetBasic(queue, noAck, null);
            return this;
        }

        /**
         *  Acknowledges a delivered message.  
         **/
        public AmqpChannel AckBasic(long deliveryTag, bool multiple)
        {
            // The delivery tag identifies the message; multiple asks the broker to acknowledge
            // every message up to and including that tag.
            object[] parameters = new object[] { deliveryTag, multiple };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "ackBasic";
            string method_id = "6080";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // There is no continuation, and ackBasicAction keeps the channel in channelReady, so
            // nothing reports completion.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, null, null);
            return this;
        }

        /**
         *  Rejects a message.  
         **/
        public AmqpChannel RejectBasic(long deliveryTag, bool requeue)
        {
            // The delivery tag and the requeue flag, which tells the broker whether to requeue the
            // message or drop it.
            object[] parameters = new object[] { deliveryTag, requeue };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "rejectBasic";
            string method_id = "6090";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // Like AckBasic, nothing answers this and the channel stays in channelReady.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, null, null);
            return this;
        }

        /**
         *  Restarts redelivery of unacknowledged messages.  
         **/
        public AmqpChannel RecoverBasic(bool requeue, AmqpEventHandler callback)
        {
            // A single requeue flag, telling the broker whether unacknowledged messages are
            // requeued.
            object[] parameters = new object[] { requeue };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "recoverBasic";
            string method_id = "60110";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // recoverBasicAction moves the channel to waiting; the recoverOk reply fires
            // RecoverEvent and then the callback.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel RecoverBasic(bool requeue)
        {
            RecoverBasic(requeue, null);
            return this;
        }

        /* AMQP Tx Class API methods */

        /**
         *  Selects transactions.  
         **/
        public AmqpChannel SelectTx(AmqpEventHandler callback)
        {
            // tx.select carries no arguments.
            object[] parameters = new object[] {  };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "selectTx";
            string method_id = "9010";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // The channel waits for selectOk, which fires SelectTransactionEvent.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel SelectTx()
        {
            SelectTx(null);
            return this;
        }

        /**
         *  Commits transaction.  
         **/
        public AmqpChannel CommitTx(AmqpEventHandler callback)
        {
            // tx.commit carries no arguments.
            object[] parameters = new object[] {  };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "commitTx";
            string method_id = "9020";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // The channel waits for commitOk, which fires CommitTransactionEvent.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel CommitTx()
        {
            CommitTx(null);
            return this;
        }

        /**
         *  Rolls back transaction.  
         **/
        public AmqpChannel RollbackTx(AmqpEventHandler callback)
        {
            // tx.rollback carries no arguments.
            object[] parameters = new object[] {  };
            ByteBuffer body = null;
            Dictionary<string, object> headers = null;
            string actionName = "rollbackTx";
            string method_id = "9030";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);
            object[] args = new object[] { this, method, _id, parameters, body, headers };
            // The channel waits for rollbackOk, which fires RollbackTransactionEvent.
            _asyncClient._EnqueueAction(actionName, new AsyncAction(this._ChannelWrite), args, callback, null);
            return this;
        }

        /// <summary>
        /// Same as above, with no continuation.
        /// </summary>
        public AmqpChannel RollbackTx()
        {
            RollbackTx(null);
            return this;
        }

        /* State machine handlers */

        private void GenericResponseHandler(object context, string input, object fr, string stateName)
        {
            // Runs as waiting's second behavior with the reply frame. A reply whose methodName is
            // not in the switch throws, and the continuation is then not called. Unlike
            // GetEmptyResponseHandler, this leaves _asyncClient._waitingAction in place.
            AmqpFrame frame = (AmqpFrame)fr;
            AmqpEventArgs args = new AmqpEventArgs(frame, null);
            // The pending request RegisterSynchronousRequest stored when the request was taken.
            Action waitingAction = (Action)_asyncClient._waitingAction;
            // An Action with no name means no request is pending, so the reply raises no event and
            // calls no continuation.
            if (waitingAction.actionName != null)
            {
                // Example: a declareOkQueue frame calls OnDeclareQueue, leaves the switch, and
                // then runs the declare's continuation.
                switch (frame.methodName)
                {
                    case "openOkChannel":
                        OnOpen(frame);
                        break;
                    case "declareOkExchange":
                        OnDeclareExchange(frame);
                        break;
                    case "declareOkQueue":
                        OnDeclareQueue(frame);
                        break;
                    case "bindOkQueue":
                        OnBindQueue(frame);
                        break;
                    case "consumeOkBasic":
                        OnConsumeBasic(frame);
                        break;
                    case "commitOkTx":
                        OnCommitTransaction(frame);
                        break;
                    case "rollbackOkTx":
                        OnRollbackTransaction(frame);
                        break;
                    case "selectOkTx":
                        OnSelectTransaction(frame);
                        break;
                    case "body":
                        OnMessage(frame);
                        break;
                    case "flowOkChannel":
                        OnFlow(frame);
                        break;
                    case "closeOkChannel":
                        OnClose(frame);
                        break;
                    case "unbindOkQueue":
                        OnUnbind(frame);
                        break;
                    case "deleteOkQueue":
                        OnDeleteQueue(frame);
                        break;
                    case "deleteOkExchange":
                        OnDeleteExchange(frame);
                        break;
                    case "cancelOkBasic":
                        OnCancelBasic(frame);
                        break;
                    case "getOkBasic":
                        OnGetBasic(frame);
                        break;
                    case "purgeOkQueue":
                        OnPurgeQueue(frame);
                        break;
                    // qosOk has no event of its own, but still falls through to the continuation
                    // below.
                    case "qosOkBasic":
                        break;
                    case "recoverOkBasic":
                        OnRecoverBasic(frame);
                        break;
                    // Any method name not listed, including replies named in waiting's rules but
                    // missing here, ends up at this throw.
                    default:
                        throw new Exception("GenericResponseHandler:- frame.methodName not found.");
                }

                // Each matched reply reaches this line after its event; the pending request's
                // continuation is called with a null sender and the reply wrapped in
                // AmqpEventArgs.
                waitingAction.continuation(null, args);
            }
        }

        private void GetEmptyResponseHandler(object context, string input, object frame, string stateName)
        {
            // Second behavior of getting. It receives the getOk, getEmpty or close frame that
            // ended the wait.
            AmqpFrame af = (AmqpFrame)frame;
            AmqpEventArgs args = new AmqpEventArgs(af, null);
            // The get request stored by RegisterSynchronousRequest when getBasicAction was taken.
            Action waitingAction = (Action)(_asyncClient._waitingAction);
            if (waitingAction.actionName != null)
            {
                // The waiting action is cleared before its callbacks run. A callback that queues
                // another synchronous request will therefore not find this one still pending. A
                // getOk keeps it for MessageBodyHandler, which completes the get with the body.
                if (input != "getOkBasicFrame")
                    _asyncClient._waitingAction = null;
                // A close while getting fails the get: its error callback runs with sender close,
                // and then the CloseEvent subscribers are called directly with the same args.
                if (input == "closeChannelFrame")
                {
                    waitingAction.error("close", args);
                    AmqpEventHandler closeHandler = CloseHandler;
                    if (closeHandler != null)
                        closeHandler("close", args);
                }
                else if (input == "getEmptyBasicFrame")
                {
                    // getEmpty completes the get through its continuation with sender getBasic;
                    // GetEvent does not fire.
                    waitingAction.continuation("getBasic", args);
                }
            }
        }

        private void AdvanceActionsHandler(object context, string input, object frame, string stateName)
        {
            // Runs as channelReady's first behavior, so each time the channel comes back to ready,
            // the queued requests are offered to the state machine again.
            _asyncClient.ProcessActions();
        }

        private void _ChannelWrite(object context, object[] arg)
        {
            // arg follows the layout every request builds: channel, method definition, channel
            // number, parameters, body, headers.
            AmqpBuffer buffer = new AmqpBuffer();
            AmqpMethod method = (AmqpMethod)arg[1];
            object channel = arg[0];
            int channel_id = (int)arg[2];
            object[] parameters = (object[])arg[3];
            ByteBuffer body = (ByteBuffer)arg[4];
            Dictionary<string, object> properties = (Dictionary<string, object>)arg[5];

            // The class index goes into the content header frame below.
            short classId = method.classIndex;

            // The method frame always comes first, with the parameters encoded according to the
            // method definition.
            buffer.PutMethodFrame(method, (short)channel_id, parameters);

            // Only content-bearing methods such as publish add a header frame and then a body
            // frame. The header has weight 0 and the body's remaining byte count as its size. For
            // these methods body must not be null.
            if (method.hasContent)
            {
                short weight = 0;
                buffer.PutHeaderFrame((short)channel_id, classId, weight, body.Remaining(), properties);
                buffer.PutBodyFrame((short)channel_id, body);
            }

            // Flip turns the buffer from writing to reading, so the socket sends from its start up
            // to the last byte written.
            buffer.Flip();
            _SendFrame(channel, buffer);
        }

        private void _SendFrame(object client, AmqpBuffer buffer)
        {
            // Every frame from every channel goes out through the connection's one socket.
            _connection._socket.Send(buffer);
        }

        //message handler
        private void DeliveryHandler(object context, string input, object frame, string stateName)
        {
            // Stores a deliver, getOk or return method frame for the content that follows; a newer
            // method frame replaces the previous one.
            _deliveryFrame = (AmqpFrame)frame;
        }

        /// <summary>
        /// First behavior of readingContentHeader's successor path, and also called by FeedInput
        /// for a header frame read outside the state machine.
        /// </summary>
        private void ContentHeaderHandler(object context, string input, object frame, string stateName)
        {
            // Copies only the content properties from the header frame onto the stored method
            // frame; the body size it also carries is not kept.
            if (_deliveryFrame != null)
            {
                AmqpFrame contentHeaderFrame = (AmqpFrame)frame;
                _deliveryFrame.contentProperties = contentHeaderFrame.contentProperties;
            }
        }

        /// <summary>
        /// Second behavior of readingContentBody; FeedInput also calls it for a body frame that
        /// arrives while the channel waits for a reply.
        /// </summary>
        private void MessageBodyHandler(object context, string input, object frame, string stateName)
        {
            // A returned message has no event of its own: its content is read and dropped.
            if (_deliveryFrame.methodName == "returnBasic")
            {
                return;
            }
            // The body frame takes the stored method frame's args, name and properties, so
            // subscribers see delivery tag, routing data and body in one frame.
            AmqpFrame bodyFrame = (AmqpFrame)frame;
            bodyFrame.args = _deliveryFrame.args;
            bodyFrame.methodName = _deliveryFrame.methodName;
            bodyFrame.contentProperties = _deliveryFrame.contentProperties;
            AmqpEventArgs args = new AmqpEventArgs(bodyFrame, _deliveryFrame.contentProperties);
            // For a get, this is the request that GetEmptyResponseHandler left in place on getOk.
            Action waitingAction = (Action)_asyncClient._waitingAction;
            // For a get, GetEvent and the get's continuation run first. MessageEvent then fires as
            // well, so a fetched message reaches both the get callback and MessageEvent
            // subscribers.
            if (bodyFrame.methodName == "getOkBasic")
            {
                OnGetBasic(bodyFrame);
                waitingAction.continuation(this, args);
            }
            // Called directly, not through OnMessage, so an exception from a subscriber leaves
            // this method.
            AmqpEventHandler messageHandler = MessageHandler;
            if (messageHandler != null)
                messageHandler(this, args);
        }

        private void BeginTxHandler(AmqpChannel context)
        {

        }

        private void GenericErrorHandler(object context, string input, object args, string stateName)
        {
            // First behavior of closing; any call to it throws.
            throw new Exception("GenericErrorHandler");
        }

        /// <summary>
        /// First behavior of getting and waiting. Its frame argument is the queued Action that
        /// moved the channel there, not a protocol frame.
        /// </summary>
        private void RegisterSynchronousRequest(object context, string input, object frame, string stateName)
        {
            // A null argument is skipped, leaving any earlier pending request in place.
            if (frame != null)
            {
                Action incomingAction = (Action)frame;
                // Slot 1 of the action's args is the method definition, following the layout every
                // request builds.
                AmqpMethod method = (AmqpMethod)incomingAction.args[1];

                // Only methods marked synchronous become the waiting action, whose continuation
                // the response handlers later call.
                if (method.synchronous)
                {
                    _asyncClient._waitingAction = incomingAction;
                }
            }
        }

        private void ChannelClosedHandler(object context, string input, object args, string stateName)
        {
            // Queues close-ok before telling subscribers.
            CloseOkChannel();
            AmqpFrame af = (AmqpFrame)args;
            AmqpEventArgs eargs = new AmqpEventArgs(af, null);
            // Calls the CloseEvent subscribers directly, with the context as sender and the frame
            // that reached this state.
            AmqpEventHandler closeHandler = CloseHandler;
            if (closeHandler != null)
                closeHandler(context, eargs);
        }

        private void ClosedHandler(object context, string input, object frame, string stateName)
        {
            CloseOkChannel();
            AmqpFrame af = (AmqpFrame)frame;
            AmqpEventArgs args = new AmqpEventArgs(af, null);
            AmqpEventHandler closeHandler = CloseHandler;
            if (closeHandler != null)
                closeHandler(context, args);
        }

        private void ChannelFunction(string methodName, object[] args)
        {
            _asyncClient._EnqueueAction(methodName, new AsyncAction(this._ChannelWrite), args, null, null);
        }

        private void log(string msg)
        {
            // Example: with message Firing Open Event on the third channel created, the line reads
            // AmqpChannel: Firing Open Event [3].
            Logger.log(logName + ": " + msg + " [" + id + "]");
        }
    }
}
