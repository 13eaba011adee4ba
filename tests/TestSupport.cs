using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using HidManager;
using Xunit;

// The simulated camera is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestSupport
    {
        /// <summary>A Solo8 whose firmware and configuration are older than the bundled ones.</summary>
        public const string Solo8 = "VendorID=2894\nProductID=22\nInterfaceVersion=512\nProductName=QuadeRia Solo8 Camera\n"
            + "SerialNumber=SL8-000123\nHardwareRevision=B\nFactoryRevision=F2\nImageSensor=SUNNY Q8M07G\n"
            + "FirmwareVersion=SL8_V1.10.000_140101\nCameraConfiguration=SL8_SUNNY_Q8M07G_140101\nAuthSerialNumber=A1B2C3D4\n";

        /// <summary>Attaches a camera described by Solo8 with the given lines overriding it.</summary>
        public static SimulatedCamera Attach(string overrides = "")
        {
            SimulatedCamera camera = new SimulatedCamera(Solo8 + overrides);
            SimulatedCamera.Attached = camera;
            return camera;
        }

        private static readonly BlockingCollection<Action> formsWork = new BlockingCollection<Action>();

        /// <summary>
        /// Mono posts every WindowsFormsSynchronizationContext to the thread that made the first
        /// one, so all tests run on one thread that has it, as the program runs on its UI thread.
        /// </summary>
        static TestSupport()
        {
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in formsWork.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void OnFormsThread(Action test)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                formsWork.Add(() =>
                {
                    try
                    {
                        test();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
        }

        /// <summary>Pumps messages until the condition holds or the time is up; returns the condition.</summary>
        public static bool Pump(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>Starts an update and pumps until UpdateCompleted, handing each progress to onProgress.</summary>
        public static AsyncCompletedEventArgs RunUpdate(Solo8HidManager manager, Action start, Action<int> onProgress = null)
        {
            AsyncCompletedEventArgs completed = null;
            ProgressChangedEventHandler progress = (s, e) => onProgress?.Invoke(e.ProgressPercentage);
            AsyncCompletedEventHandler done = (s, e) => completed = e;
            manager.UpdateProgressChanged += progress;
            manager.UpdateCompleted += done;
            start();
            Assert.True(Pump(() => completed != null, 30000), "no UpdateCompleted");
            manager.UpdateProgressChanged -= progress;
            manager.UpdateCompleted -= done;
            return completed;
        }
    }
}
