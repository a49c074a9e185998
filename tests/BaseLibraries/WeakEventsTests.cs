/*
 * Checks the weak event source. Each target attached by event name must get each raised event
 * once, and a target that throws must not stop delivery to the others. Detaching and attaching
 * with bad arguments are checked too. The source must hold targets only weakly, so a target with
 * no other reference can be collected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MELNERA.Events;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.BaseLibraries
{
    public class WeakEventsTests
    {
        private class Source : WeakEventSource
        {
            /// <summary>
            /// Index 0 of the name list is "Thing.Changed" and index 1 is "Thing.Gone". Raise picks
            /// the event by that index.
            /// </summary>
            public Source() : base(new[] { "Thing.Changed", "Thing.Gone" }, null) { }

            public void Raise(int index, string name)
            {
                InvokeListenersForWeakEvent(index, new WeakEventArgs(this, name));
            }
        }

        private class Target : IWeakEventTarget
        {
            public readonly List<string> Received = new List<string>();
            /// <summary>
            /// When set, the notification throws, which shows whether one failing target blocks the
            /// rest.
            /// </summary>
            public bool Throws;

            public IComparable TargetFriendlyID { get { return "Target"; } }

            public void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args)
            {
                if (Throws)
                    throw new InvalidOperationException();
                Received.Add(eventName);
            }
        }

        [Fact]
        public void LiveTargetsGetTheirEventsOnce()
        {
            var source = new Source();
            var target = new Target();
            var failing = new Target { Throws = true };
            // The failing target shares "Thing.Gone" with target, and target must still receive
            // that event.
            Assert.True(Helper.TryAttachEvent(source, "Thing.Gone", failing));
            Assert.True(Helper.TryAttachEvent(source, "Thing.Changed", target));
            // Attaching the same target twice still gives one delivery per raise, as the final
            // list shows.
            Assert.True(Helper.TryAttachEvent(source, "Thing.Changed", target));
            source.AttachEvent("Thing.Gone", target);

            source.Raise(0, "Thing.Changed");
            source.Raise(1, "Thing.Gone");
            // One detach removes the target from "Thing.Changed" even though it was attached
            // twice, so the last raise adds nothing.
            Assert.True(Helper.TryDetachEvent(source, "Thing.Changed", target));
            source.Raise(0, "Thing.Changed");

            Assert.Equal(new[] { "Thing.Changed", "Thing.Gone" }, target.Received);
        }

        [Theory]
        [InlineData(null, "Thing.Changed")]
        [InlineData("source", "No.Such.Event")]
        public void TryAttachIgnoresWhatCannotBeAttached(string kind, string eventName)
        {
            // Covers a null source and an unknown event name; both try methods must return false.
            object source = kind == "source" ? new Source() : (object)kind;
            Assert.False(Helper.TryAttachEvent(source, eventName, new Target()));
            Assert.False(Helper.TryDetachEvent(source, eventName, new Target()));
        }

        [Fact]
        public void SourceDoesNotKeepTargetsAlive()
        {
            var source = new Source();
            WeakReference weak = null;
            // Created and attached on another thread, so no stack slot of this one holds it.
            var thread = new Thread(() =>
            {
                var target = new Target();
                source.AttachEvent("Thing.Changed", target);
                weak = new WeakReference(target);
            });
            thread.Start();
            thread.Join();

            // Collect, let finalizers run, then collect again so the target is gone before the
            // weak reference is checked.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.False(weak.IsAlive);
            // Raising after the target has been collected must not throw.
            source.Raise(0, "Thing.Changed");
        }
    }
}
