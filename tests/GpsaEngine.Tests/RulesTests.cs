using System;
using Agilent.SA.GPSA;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.GpsaTypes;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData(100e3, 150.0)]
        [InlineData(150e3, 6200.0)]
        [InlineData(30e6, 6200.0)]
        [InlineData(500e6, 75000.0)]
        [InlineData(2e9, 680000.0)]
        public void CisprBandwidthFollowsTheBand(double frequency, double bandwidth)
        {
            Assert.Equal(bandwidth, CISPRRules.GetCISPRBandwidth(frequency, Detector.Peak));
        }

        [Fact]
        public void CisprQuasiPeakWidensBandCToD()
        {
            Assert.Equal(91000.0, CISPRRules.GetCISPRBandwidth(500e6, Detector.QuasiPeak));
        }

        [Theory]
        [InlineData(RbwFilterBw.F1_0, RbwType.Gauss_0_1)]
        [InlineData(RbwFilterBw._3_0dB, RbwType.Gauss_0_3)]
        [InlineData(RbwFilterBw._6dB, RbwType.Gauss_0_6)]
        [InlineData(RbwFilterBw.PCT99, RbwType.Gauss_PCT99)]
        public void RbwTypeRoundTripsThroughShapeAndFilterBandwidth(RbwFilterBw filterBw, RbwType type)
        {
            Assert.Equal(type, RbwTypeRule.ToRbwType(RbwShape.Gaussian, filterBw));
            RbwTypeRule.ToRbwShape(type, out RbwShape shape, out RbwFilterBw back);
            Assert.Equal(RbwShape.Gaussian, shape);
            Assert.Equal(filterBw, back);
        }

        [Fact]
        public void RbwTypeRejectsAShapeWithoutAServiceType()
        {
            Assert.Throws<ArgumentException>(() => RbwTypeRule.ToRbwType(RbwShape.IMPULSE));
        }
    }
}

