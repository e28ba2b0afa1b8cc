/*
 * Groups the byte codes and byte offsets used in the amplifier command protocol and by the user
 * interface as compile-time constants, plus one byte-backed enum of command identifiers. Several
 * static classes are derived from the Commands enum by casting members to byte, so their values
 * follow that enum's ordering. Received maps field names to positions in an incoming packet, and
 * CommandDetails gives one bit per channel index from Channels. Because every member is const,
 * each value is baked into the code that uses it at build time, so changing one requires
 * rebuilding every assembly that references it.
 */
using System;

namespace MELVANOR
{
    static class Units
    {
        /// <summary>
        /// Standard and Metric have the same values as TimeDelayUnits, so a byte set from one class
        /// compares equal to the matching member of the other.
        /// </summary>
        public const Byte Standard = 0;
        public const Byte Metric = 1;
    }

    /// <summary>
    /// These are zero-based indexes 0 through 4; FileIO.Channel1 through Channel5 use the same
    /// numbers, and CommandDetails derives one mask per index as 1 shifted left by it, for example
    /// Channel3 = 2 gives Chan3Mask 0x04.
    /// </summary>
    static class Channels
    {
        public const Byte Channel1 = 0;
        public const Byte Channel2 = 1;
        public const Byte Channel3 = 2;
        public const Byte Channel4 = 3;
        public const Byte Channel5 = 4;
    }

    static class BridgeSelection
    {
        /// <summary>
        /// The two members are the indexes 0 and 1, matching Received.D2LinkLocation-style
        /// amp1/amp2 pairs elsewhere in this file only by position.
        /// </summary>
        public const Byte amp1 = 0;
        public const Byte amp2 = 1;
    }

    static class XoverType
    {
        public const Byte LowPass = 0;
        public const Byte HighPass = 1;
    }

    static class XoverDataType
    {
        public const Byte Frequency = 0;
        public const Byte SlopeCurve = 1;
    }

    static class Constants
    {
        public const double zeroOffset = 103.0;
        public const Byte dBSteps = 40;
        public const double qValue = 4.318;
        public const byte Basic = 0x00;
        public const byte Advanced = 0x01;

        public const double DefaultHandle0X = 150.0;
        public const double DefaultHandle0Y = 300.0;
        public const double DefaultHandle1X = 449.0;
        public const double DefaultHandle1Y = 1.0;
    }

    static class CompressionType
    {
        public const Byte Attack = 0;
        public const Byte Release = 1;
        public const Byte RatioThreshold = 2;
    }

    /// <summary>
    /// Only Ack, SetSerialNumber and EnterBootloader have explicit values; every other member is
    /// the previous one plus one, so GetSerialNumber is 2, SetEq is 19 and RetAppAutoLaunch is 61.
    /// Inserting or reordering a member shifts every later code and also the linked-channel classes
    /// below.
    /// </summary>
    public enum Commands : byte
    {
        Ack = 0,

        SetSerialNumber = 1,
        GetSerialNumber,
        RetSerialNumber,

        GetAmplifierModel,
        RetAmplifierModel,

        GetIQIFWVersion,
        RetIQIFWVersion,

        GetFWVersion,
        RetFWVersion,

        GetProtectionCount,
        RetProtectionCount,

        GetTemperature,
        RetTemperature,

        GetConnectedAmplifiers,
        RetConnectedAmplifiers,

        SetAudioInput,
        GetAudioInput,
        RetAudioInput,

        SetEq,
        GetEq,
        RetEq,
        DefeatEQ,
        ResetEQ,

        SetCrossover,
        GetCrossover,
        RetCrossover,

        SetTimeDelay,
        GetTimeDelay,
        RetTimeDelay,

        SetChannelGain,
        GetChannelGain,
        RetChannelGain,

        SetCompression,
        GetCompression,
        RetCompression,

        SetAmp1Link,
        GetAmp1Link,
        RetAmp1Link,

        SetAmp2Link,
        GetAmp2Link,
        RetAmp2Link,

        SetInputMixer,
        GetInputMixer,
        RetInputMixer,

        SetSpeakerLocation,
        GetSpeakerLocation,
        RetSpeakerLocation,

        SetAmplifierName,
        GetAmplifierName,
        RetAmplifierName,

        ResetMemChip,

        SendChime,

        SetRemoteGain,
        GetRemoteGain,
        RetRemoteGain,

        SetRemoteBassBoost,
        GetRemoteBassBoost,
        RetRemoteBassBoost,

        SetAppAutoLaunch,
        GetAppAutoLaunch,
        RetAppAutoLaunch,

        // Bootloader Commands
        EnterBootloader = 0xFF
    }

    // bootloader commands
    static class Bootloader
    {
        /// <summary>
        /// These opcodes are independent of the Commands enum; none of them equals a Commands
        /// value, since the sequential commands end at 61 and the enum's only other value is 0xFF.
        /// </summary>
        public const Byte ReadData = 0xC0;
        public const Byte WriteData = 0x40;
        public const Byte Program = 0x61;
        public const Byte MassErase = 0x63;
        public const Byte Reset = 0x68;
        public const Byte CheckCRC = 0x69;
        public const Byte GetResult = 0x6F;
    }

    static class AmplifierModels
    {
        /// <summary>
        /// Model codes start at 1, so a zero byte read at Received.Model matches none of them.
        /// </summary>
        public const Byte AmplifierMono500 = 0x01;
        public const Byte AmplifierMono1000 = 0x02;
        public const Byte AmplifierTwoChannel = 0x03;
        public const Byte AmplifierFourChannel = 0x04;
        public const Byte AmplifierFiveChannel = 0x05;
    }

    static class GetLinkedChannels
    {
        /// <summary>
        /// Cast from the enum, these are 37 and 40, so comparing a raw command byte against either
        /// constant gives the same result as comparing against Commands.GetAmp1Link or GetAmp2Link.
        /// </summary>
        public const Byte Amp1Link = (byte)Commands.GetAmp1Link;
        public const Byte Amp2Link = (byte)Commands.GetAmp2Link;
    }

    static class SetLinkedChannels
    {
        /// <summary>
        /// These resolve to 36 and 39, one below the matching Get codes, because each Set, Get and
        /// Ret triple in the enum is consecutive.
        /// </summary>
        public const Byte Amp1Channels = (byte)Commands.SetAmp1Link;
        public const Byte Amp2Channels = (byte)Commands.SetAmp2Link;
    }

    static class RetLinkChannels
    {
        /// <summary>
        /// These resolve to 38 and 41, one above the matching Get codes.
        /// </summary>
        public const Byte Amp1Link = (byte)Commands.RetAmp1Link;
        public const Byte Amp2Link = (byte)Commands.RetAmp2Link;
    }

    static class Polarity
    {
        /// <summary>
        /// Inverted is 0x05, not the next value after Negative, so code that treats polarity as 0
        /// or 1 will not recognise it.
        /// </summary>
        public const Byte Inverted = 0x05;
        public const Byte Positive = 0x00;
        public const Byte Negative = 0x01;
    }

    static class LinkType
    {
        /// <summary>
        /// Values run 0 through 6 without gaps.
        /// </summary>
        public const Byte Level = 0;
        public const Byte Xover = 1;
        public const Byte EQ = 2;
        public const Byte TimeDelay = 3;
        public const Byte Compression = 4;
        public const Byte Bridged = 5;
        public const Byte Bypass = 6;
    }

    static class InputSourceSelect
    {
        public const Byte Amp1InputSelect = 0;
        public const Byte Amp2InputSelect = 1;
        public const Byte SubInputSelect = 2;
    }

    static class TimeDelayUnits
    {
        public const Byte Standard = 0;
        public const Byte Metric = 1;
    }

    static class ContextMenuItems
    {
        public const Byte resetAll = 0;
        public const Byte resetEQ = 1;
        public const Byte resetLevel = 2;
        public const Byte resetHighPass = 3;
        public const Byte resetLowPass = 4;
        public const Byte resetCompression = 5;
        public const Byte resetDelay = 6;
        public const Byte resetMixer = 7;
    }

    static class MenuItems
    {
        public const Byte open = 0;
        public const Byte save = 1;
        public const Byte saveAs = 2;
        public const Byte config = 3;
        public const Byte exit = 4;
        public const Byte search = 5;
        public const Byte update = 6;
        public const Byte factoryReset = 7;
        public const Byte settings = 8;

        public const Byte helpContent = 9;
        public const Byte helpAbout = 10;
    }

    static class GUIButtons
    {
        public const Byte previous = 0;
        public const Byte next = 1;
    }

    /// <summary>
    /// The 31 indexes, 0 through 30, follow the number in each name in rising order, so an index
    /// can be used directly as a position in a 31-entry array.
    /// </summary>
    static class Sliders
    {
        public const byte slider20 = 0;
        public const byte slider25 = 1;
        public const byte slider31_5 = 2;
        public const byte slider40 = 3;
        public const byte slider50 = 4;
        public const byte slider63 = 5;
        public const byte slider80 = 6;
        public const byte slider100 = 7;
        public const byte slider125 = 8;
        public const byte slider160 = 9;
        public const byte slider200 = 10;
        public const byte slider250 = 11;
        public const byte slider315 = 12;
        public const byte slider400 = 13;
        public const byte slider500 = 14;
        public const byte slider630 = 15;
        public const byte slider800 = 16;
        public const byte slider1K = 17;
        public const byte slider1_25K = 18;
        public const byte slider1_6K = 19;
        public const byte slider2K = 20;
        public const byte slider2_5K = 21;
        public const byte slider3_15K = 22;
        public const byte slider4K = 23;
        public const byte slider5K = 24;
        public const byte slider6_3K = 25;
        public const byte slider8K = 26;
        public const byte slider10K = 27;
        public const byte slider12_5K = 28;
        public const byte slider16K = 29;
        public const byte slider20K = 30;
    }

    static class CurveType
    {
        public const Byte Butterworth = 0;
        public const Byte Linkwitz = 1;
    }

    static class CommandDetails
    {
        /// <summary>
        /// Each mask has exactly one bit set, so masks for several channels can be combined with
        /// bitwise OR, for example Chan1Mask | Chan3Mask gives 0x05, and a single channel is tested
        /// with AND.
        /// </summary>
        public const Byte Chan1Mask = 0x01;
        public const Byte Chan2Mask = 0x02;
        public const Byte Chan3Mask = 0x04;
        public const Byte Chan4Mask = 0x08;
        public const Byte Chan5Mask = 0x10;
    }

    static class SpeakerLocation
    {
        public const Byte tweeterLF = 0;
        public const Byte midrangeLF = 1;
        public const Byte midbassLF = 2;
        public const Byte centerChannel = 3;
        public const Byte tweeterRF = 4;
        public const Byte midrangeRF = 5;
        public const Byte midbassRF = 6;
        public const Byte tweeterLR = 7;
        public const Byte midrangeLR = 8;
        public const Byte tweeterRR = 9;
        public const Byte midrangeRR = 10;
        public const Byte subwoofer = 11;
        public const Byte fullRange = 12;
    }

    /// <summary>
    /// Each value is a byte position in a received packet. Several names share a position, such as
    /// channel, Model and D2LinkType at 18, and most D2 fields at 19, so the command byte decides
    /// which meaning applies. Crossover values sit three bytes apart at 21, 24, 27 and 30, and
    /// D2FreqValueXover shares 21 with D2Slope0ValueXover.
    /// </summary>
    static class Received
    {
        public const Byte Header0 = 1;
        public const Byte Header1 = 2;

        // Command codes, based on where they actually fall in the received packet.
        public const Byte command = 3;
        public const Byte channel = 18;

        /// <summary>
        /// These two positions follow directly after the command byte at 3.
        /// </summary>
        public const Byte CmdAckd = 4;
        public const Byte AckResult = 5;

        public const Byte Model = 18;

        public const Byte D2sliderNum = 19;
        public const Byte D2ValueEQ = 20;

        public const Byte D2XoverType = 19;
        public const Byte D2XoverDataType = 20;
        public const Byte D2FreqValueXover = 21;
        public const Byte D2Slope0ValueXover = 21;
        public const Byte D2Slope1ValueXover = 24;
        public const Byte D2Q0ValueXover = 27;
        public const Byte D2Q1ValueXover = 30;

        public const Byte D2CompressionType = 19;
        public const Byte D2ValueCompression = 20;
        public const Byte D2ValueThreshold = 23;

        public const Byte D2RcaMask = 19;
        public const Byte D2TimeDelay = 19;
        public const Byte D2GainValue = 19;

        /// <summary>
        /// D2LinkLocation reuses position 3, the same byte as command.
        /// </summary>
        public const Byte D2LinkLocation = 3;
        public const Byte D2LinkType = 18;
        public const Byte D2LinkValue = 19;

        public const Byte PolarityValue = 19;

        public const Byte SpeakerLocation = 19;
    }

    static class WalkthroughState
    {
        /// <summary>
        /// The states run 0 through 7 in sequence, with finished as the highest value, so stepping
        /// forward is an increment until 7.
        /// </summary>
        public const Byte walkthroughWelcome = 0;
        public const Byte amplifierNaming = 1;
        public const Byte bridgeStatus = 2;
        public const Byte sourceSelect = 3;
        public const Byte speakerLocation = 4;
        public const Byte speakerSize = 5;
        public const Byte timeDelay = 6;
        public const Byte finished = 7;
    }

    static class VersionInformation
    {
        /// <summary>
        /// Both strings have four dot-separated numeric parts, the form System.Version can parse.
        /// </summary>
        public const String GUIVersion = "2.4.3.0";
        public const String currentFWVersion = "2.1.20.0";
    }

    static class FileIO
    {
        /// <summary>
        /// Entries 0 through 4 match the Channels indexes, and 5 through 9 continue the same
        /// numbering for the non-channel sections, giving ten distinct values.
        /// </summary>
        public const Byte Channel1 = 0;
        public const Byte Channel2 = 1;
        public const Byte Channel3 = 2;
        public const Byte Channel4 = 3;
        public const Byte Channel5 = 4;
        public const Byte Amp1Link = 5;
        public const Byte Amp2Link = 6;
        public const Byte InputMixer = 7;
        public const Byte Bridging = 8;
        public const Byte Speakers = 9;
    }
}
