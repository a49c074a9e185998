/*
 * Checks the default fob and lock factories through empty subclasses created with new. Fob bytes
 * must decode into key index, distributor and key code. Blank keys must be detected, and each fob
 * type must get its fob class. Values uploaded by AutoTraq fobs are tracked for change. Lock ids
 * must convert between the four-byte form and the integer form.
 */
using System;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.Fobs.DBO;
using PeldaZo.Locks.DBO;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.BaseLibraries
{
    public class FobsAndLocksTests
    {
        private class Fobs : DefaultFobFactory { }
        private class Locks : DefaultLockFactory { }

        private static readonly FobTypeFactory Types = DefaultFobTypeFactory.Instance;

        [Fact]
        public void FobBytesDecodeToTheirPartsAndBack()
        {
            // As the assertions show, byte 0 is the key index (0x13), the next twelve bits are the
            // distributor id (0x456) and the last twelve bits are the key code (0x789).
            byte[] bytes = { 0x13, 0x45, 0x67, 0x89 };
            IFobInfo fob = new Fobs().FobInfoFromBytes(bytes, Types.AutoTraqRoute);

            Assert.IsType<AutoTraqFob>(fob);
            Assert.Equal(0x456, fob.Distributor.DistributorID);
            Assert.Equal(0x789, fob.KeyCode);
            Assert.Equal(0x13, fob.KeyIndex);
            // The label is the distributor code followed by the key code in decimal; 0x789 is
            // 1929.
            Assert.Equal(fob.Distributor.Code + "1929", fob.KeyLabel);
            Assert.False(fob.IsBlankKey());
            Assert.Equal(bytes, fob.EncodedBytes);
            // Writing into the returned array leaves the fob unchanged, so EncodedBytes hands out
            // a separate array on each read.
            fob.EncodedBytes[0] = 0;
            Assert.Equal(bytes, fob.EncodedBytes);
        }

        /// <summary>
        /// Distributor bits 0x7FF (2047, the blank distributor's id) and 0 both give a blank key
        /// shown as "ZZZ". The bits 0x001 in the third case give distributor 1, code "AA".
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xFF, 0x7F, 0xFF, 0xFF }, true)]
        [InlineData(new byte[] { 0x00, 0x00, 0x00, 0x01 }, true)]
        [InlineData(new byte[] { 0x00, 0x00, 0x10, 0x01 }, false)]
        public void KeysWithoutADistributorAreBlank(byte[] bytes, bool blank)
        {
            IFobInfo fob = new Fobs().FobInfoFromBytes(bytes, Types.StandardZone);
            Assert.Equal(blank, fob.IsBlankKey());
            Assert.Equal(blank ? "ZZZ" : "AA", fob.Distributor.Code);
        }

        [Fact]
        public void EachFobTypeGetsItsFobClass()
        {
            var fobs = new Fobs();
            var dist = DefaultDistributorFactory.Instance.CreateDistributor(5);
            Assert.True(fobs.CreateFobInfo(dist, Types.StandardZone, 1, 2).IsZone());
            Assert.IsType<StandardFob>(fobs.CreateFobInfo(dist, Types.Gen1, 1, 2));
            Assert.IsType<EconomyFob>(fobs.CreateFobInfo(dist, Types.Economy, 1, 2));
            // The keypad emulator is made with key index 0xFF and has the fixed label "FACTORY
            // CODE" instead of a code and a number.
            Assert.True(fobs.CreateFobInfo(dist, Types.FobSafeKeypadEmulator, 1, 0xFF).IsEmulated());
            Assert.Equal("FACTORY CODE", fobs.CreateFobInfo(dist, Types.FobSafeKeypadEmulator, 1, 0xFF).KeyLabel);
            Assert.True(fobs.CreateFobInfo(dist, Types.AutoTraqZone, 1, 2).IsAutotraq());
            // Comparing a fob type with null must not report the two as equal.
            Assert.NotEqual(0, Types.Gen1.CompareTo(null));
        }

        /// <summary>
        /// A plain holder for the values a fob reports, handed to the factory as if they had been
        /// uploaded.
        /// </summary>
        private class Uploaded : IAutoTraqFobProperties
        {
            public int FirmwareVersion { get; set; }
            public int LowBatteryCount { get; set; }
            public TimeSpan FobTimeClockOffset { get; set; }
            public DateTimeOffset LastCommunicationTime { get; set; }
            public DateTimeOffset LastUploadedConstraintsTime { get; set; }
            public TimeSpan FobTimezoneOffset { get; set; }
        }

        [Fact]
        public void AutoTraqFobTellsWhetherUploadedValuesChanged()
        {
            var fobs = new Fobs();
            var fob = (IAutoTraqFob)fobs.CreateFobInfo(DefaultDistributorFactory.Instance.CreateDistributor(5), Types.AutoTraqRoute, 1, 2);
            var uploaded = new Uploaded { FirmwareVersion = 20, LowBatteryCount = 7, LastCommunicationTime = DateTimeOffset.UtcNow };
            var expired = DateTimeOffset.UtcNow.AddDays(-1);

            // The first update changes the stored values and returns true. The same values a
            // second time return false.
            Assert.True(fobs.UpdateAutoTraqFobProperties(fob, uploaded));
            Assert.False(fobs.UpdateAutoTraqFobProperties(fob, uploaded));
            Assert.Equal(7, fob.LowBatteryCount);
            Assert.False(fob.IsExpired);
            // Reporting constraints that ended a day ago marks the fob expired. Repeating the same
            // report counts as no change.
            Assert.True(fobs.UpdateAutoTraqFobReportedConstraints(fob, null, expired));
            Assert.False(fobs.UpdateAutoTraqFobReportedConstraints(fob, null, expired));
            Assert.True(fob.IsExpired);
        }

        [Theory]
        [InlineData(new byte[] { 0x45, 0x23, 0x12, 0x32 }, 0, false)]
        [InlineData(new byte[] { 0x51, 0x52, 0x53, 0x54 }, 0x14714166, false)]
        [InlineData(new byte[] { 0x3A, 0x23, 0x12, 0x33 }, 0x7F000001, true)]
        public void LockIDsRoundTripThroughTheDeviceForm(byte[] encoded, int lockID, bool fobSafe)
        {
            ILock byBytes = new Locks().CreateLockFromEncodedBytes(encoded);
            // Builds the integer form big-endian, with byte 0 highest, so both factory entry
            // points start from the same value.
            int encodedID = (encoded[0] << 24) | (encoded[1] << 16) | (encoded[2] << 8) | encoded[3];
            ILock byEncodedID = new Locks().CreateLockFromEncodedLockID(encodedID);

            Assert.Equal(lockID, byBytes.LockID);
            Assert.Equal(lockID, byEncodedID.LockID);
            Assert.Equal(fobSafe, byBytes.IsFobSafe);
            // Encoding the lock's id bytes again must reproduce the original four bytes exactly.
            Assert.Equal(encoded, byBytes.GetFactory().GetEncodedBytes(byBytes.GetLockIDBytes()));
        }
    }
}
