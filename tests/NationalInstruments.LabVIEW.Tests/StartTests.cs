using System;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class StartTests
    {
        [Fact]
        public void InitializeFillsEverySlot()
        {
            Assert.All(Table, slot => Assert.NotEqual(IntPtr.Zero, slot));
            Assert.Equal(0, Call(Slot.CloseInstance, 0, 0));
            Assert.Equal(1, Call(Slot.ListAssembliesInGAC, IntPtr.Zero));
        }
    }
}
