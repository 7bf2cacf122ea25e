/*
 * Smoke tests for the startup window and a few small helpers. Two tests open the real main form
 * through Ui.Run and inspect its private controls by reflection. The others exercise SafeDispose
 * and LockFreeQueue directly, with no window.
 */
using System;
using System.Windows.Forms;
using Ixvanor.Collection.LockFree;
using Ixvanor.Utilities;
using Ixvanor.VideoPlayer.UserControls;
using Xunit;

namespace Ixvanor.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormOpensWithItsControlsAndClosesFromExit()
        {
            Ui.Run(form =>
            {
                Assert.True(form.Visible);
                Assert.NotNull(form.Icon);
                var trackbar = Ui.Field<VideoTrackBar>(form, "m_Trackbar");
                Assert.True(trackbar.IsHandleCreated);
                Assert.NotNull(Ui.Field<MenuStripEx>(form, "menu"));
                // Exit disposes the form during the click, so Ui.Run's closing step sees
                // IsDisposed and leaves it alone.
                Ui.Click(form, "menuFileExit");
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void SafeDisposeClearsAndToleratesNull()
        {
            var disposable = new CountingDisposable();
            var reference = disposable;
            SafeDispose.Dispose(ref reference);
            // The first call disposed the object and nulled the reference, so this second call
            // sees null and must not dispose again; Count stays 1.
            SafeDispose.Dispose(ref reference);
            Assert.Null(reference);
            Assert.Equal(1, disposable.Count);
            // The array overload skips the null entry and disposes the rest, which takes the
            // shared instance from 1 to 2.
            SafeDispose.Dispose(new[] { new CountingDisposable(), null, disposable });
            Assert.Equal(2, disposable.Count);
            // A plain object is not a COM object, so this call only has to return without
            // throwing.
            SafeDispose.ReleaseComObject(new object());
        }

        [Fact]
        public void SeekBarClampsItsValueAndShowsTimes()
        {
            Ui.Run(form =>
            {
                var trackbar = Ui.Field<VideoTrackBar>(form, "m_Trackbar");
                trackbar.Value = trackbar.Maximum + 50;
                Assert.Equal(trackbar.Maximum, trackbar.Value);
                trackbar.Value = -5;
                Assert.Equal(trackbar.Minimum, trackbar.Value);
                trackbar.EndTime = TimeSpan.FromMinutes(10);
                trackbar.CurrentTime = TimeSpan.FromMinutes(5);
                // Five of ten minutes is half the range, so Value lands on Maximum/2; the one-step
                // slack allows for rounding.
                Assert.InRange(trackbar.Value, trackbar.Maximum / 2 - 1, trackbar.Maximum / 2 + 1);
            });
        }

        [Fact]
        public void LockFreeQueueKeepsOrder()
        {
            var queue = new LockFreeQueue<int>();
            for (var i = 0; i < 5; i++)
                queue.Enqueue(i);
            for (var i = 0; i < 5; i++)
            {
                int value;
                Assert.True(queue.Dequeue(out value));
                Assert.Equal(i, value);
            }
            int none;
            // Once all five values are taken, Dequeue reports false rather than blocking or
            // throwing.
            Assert.False(queue.Dequeue(out none));
        }

        /// <summary>
        /// Counts its Dispose calls so the test can tell how many times SafeDispose reached it.
        /// </summary>
        private class CountingDisposable : IDisposable
        {
            public int Count;

            public void Dispose()
            {
                Count++;
            }
        }
    }
}
