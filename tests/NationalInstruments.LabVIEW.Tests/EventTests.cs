/*
 * Checks RegisterEvent end to end. An event on a Component is registered, the component is
 * disposed through InvokeMethod to fire Disposed, and the line the native callback prints to
 * standard output is captured and compared. Printed points file descriptor 1 at a temp file for
 * the action and restores it afterwards.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class EventTests
    {
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int close(int fd);

        // What the LabVIEW stand-in prints to the process's standard output while action runs.
        private static string Printed(Action action)
        {
            string file = Path.GetTempFileName();
            // Saves the original stdout descriptor first so the finally block can restore it even
            // when the action throws; the saved copy is closed once restored.
            int saved = dup(1);
            using (FileStream stream = new FileStream(file, FileMode.Create))
            {
                dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 1);
                try { action(); }
                finally { dup2(saved, 1); close(saved); }
            }
            return File.ReadAllText(file);
        }

        private static int Register(int bReg, int id, string name, out string error)
        {
            LStr** err = null;
            // The values after the component id go through unchanged. 11, 33 and 44 reappear as
            // vi, cookie and user in the printed line, and 2 as type.
            int code = Call(Slot.RegisterEvent, bReg, (IntPtr)Asm(typeof(Component).Assembly.FullName), Str("System.ComponentModel.Component"),
                id, 2, 0, Str(name), 11, 33, 44, (IntPtr)(&err));
            error = Text(err);
            return code;
        }

        [Fact]
        public void ARegisteredEventReachesLabVIEWWhenItFires()
        {
            string error;
            int component = new ObjectId(new Component()).ToNative();
            Action dispose = () => Assert.Equal(0, ObjectTests.Invoke(0, Asm(typeof(Component).Assembly.FullName), "System.ComponentModel.Component", component, "Dispose", new string[0], new int[0], new int[0], out error));

            Assert.Equal(0, Register(1, component, "Disposed", out error));
            // After registering with bReg 1, dispose prints one callback line. After unregistering
            // with bReg 0 it prints nothing, and an unknown event name returns 1325.
            Assert.Equal("EventCallbackVICall vi=11 type=2 cookie=33 user=44 args=2\n", Printed(dispose));
            Assert.Equal(0, Register(0, component, "Disposed", out error));
            Assert.Equal("", Printed(dispose));
            Assert.Equal(1325, Register(1, component, "NoSuchEvent", out error));
        }
    }
}
