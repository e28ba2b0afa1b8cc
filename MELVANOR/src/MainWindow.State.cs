using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MELVANOR
{
    public partial class MainWindow : Window
    {
        #region Channels and amplifiers
        // One settings store per channel. SettingsMenu replaces them with the settings window's.
        internal ChannelSettings channel1 = new ChannelSettings();
        internal ChannelSettings channel2 = new ChannelSettings();
        internal ChannelSettings channel3 = new ChannelSettings();
        internal ChannelSettings channel4 = new ChannelSettings();
        internal ChannelSettings channel5 = new ChannelSettings();
        // The default settings, filled by InitializeDictionaries and read back by ResetGUI.
        internal ChannelSettings simulation = new ChannelSettings();

        // amp1 is channels 1 and 2, amp2 channels 3 and 4.
        internal Amplifier amp1 = new Amplifier();
        internal Amplifier amp2 = new Amplifier();

        // The settings of the channel shown.
        private ChannelSettings channel
        {
            get
            {
                switch (activeChannel)
                {
                    case Channels.Channel1: return channel1;
                    case Channels.Channel2: return channel2;
                    case Channels.Channel3: return channel3;
                    case Channels.Channel4: return channel4;
                    default: return channel5;
                }
            }
        }

        internal SettingsWindow settings;
        internal AmplifierSetup config;
        #endregion

        #region Active device and channel
        private string activeSerialNumber = "";
        private byte activeChannel;
        private byte activeModel;
        private string activeName = "";
        private Version ampVersion;
        private Version currentVersion = new Version(VersionInformation.currentFWVersion);
        // One bit per speaker location (SpeakerLocation codes).
        private int activeSpeakerLocations;
        #endregion

        #region Controls state
        private double ratio = 1.0;
        private bool defeatOn;
        private bool lowPassActive;
        private bool highPassActive;
        // The Tag of the crossover spinner last focused; 99 is none.
        private byte activeCrossover = 99;
        private bool validated;
        private byte activeSlider;
        private double activeSliderValue;
        private byte activeDelaySlider;
        private double activeDelayValue;
        // The delay boxes' Increment in MainWindow.xaml.
        private double delayIncrementValue = 0.1;
        // Channel 1 to 5 distances, the reference distance, then the TimeDelayUnits.
        private double[] delayDistances = new double[7];
        // Centre frequency of each EQ slider, by its TabIndex.
        private double[] frequencyValues = { 20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000,
                                             1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000 };
        private double globalDecades;
        private double decade2px;
        private double pixelsPerdB;
        private Polyline Compression;

        // Slope choices in dB/octave; the index is what the channel settings store.
        private string[] ButterworthValues = { "OFF", "6", "12", "18", "24" };
        private string[] LinkwitzValues = { "OFF", "12", "24" };
        // The channel 5 low pass is never off.
        private string[] ButterworthValuesCh5 = { "6", "12", "18", "24" };
        private string[] LinkwitzValuesCh5 = { "12", "24" };
        #endregion

        #region Flags
        private bool loadingChannel;
        private bool loadingFile;
        private bool bootloaderModeActive;
        private bool changesMade;
        private bool speakersSet;
        private bool EQResetRunning;
        private bool EQDefeatUpdating;
        private bool inputMixerResetting;
        private bool finishWizard;
        private bool factoryResetRunning;
        private bool simulationModeActive;
        private bool searching;
        private bool developerModeActive;
        private bool updatingList;
        private bool timeDelayActive;
        private bool timeDelayResetting;
        private bool guiResetting;
        // Cleared by the constructor once the compressor graph is first drawn.
        private bool initiatingGUI = true;
        private bool busBusy;
        #endregion

        #region Counters, timers and threads
        private int pollingTimeout;
        private int retryCount;
        private int longTimeout;
        private int ackTimeouts;
        private double autoSaveIntervalMinutes = 5;

        // Created here so that they exist before InitializeComponent raises any handler. The
        // Elapsed handlers are attached in Window_ContentRendered.
        private System.Timers.Timer usbTimer = new System.Timers.Timer(100);
        private System.Timers.Timer pollTimeout = new System.Timers.Timer(1000);
        private System.Timers.Timer ackTimeout = new System.Timers.Timer(100);
        private System.Timers.Timer eqTimer = new System.Timers.Timer(100);
        private System.Timers.Timer gainTimer = new System.Timers.Timer(100);
        private System.Timers.Timer delayTimer = new System.Timers.Timer(100);
        private System.Timers.Timer scanTimeout = new System.Timers.Timer(1000);
        // Created by StartAutoSave.
        private DispatcherTimer autoSaveTimer;
        private Thread viewerThread;
        #endregion

        #region Files
        private string saveText;
        private Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

        // The log written by WriteOutputString and closed by CloseLogFile.
        private StreamWriter logWriter = OpenLogFile();

        // The log goes beside the program, or to the temporary folder where the program's folder
        // cannot be written.
        private static StreamWriter OpenLogFile()
        {
            try
            {
                return new StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelvanorLog.txt"), false) { AutoFlush = true };
            }
            catch (Exception)
            {
                return new StreamWriter(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MelvanorLog.txt"), false) { AutoFlush = true };
            }
        }
        #endregion
    }

    enum GenericEnums
    {
        DelayBlock = 3
    }

    enum EQSliders
    {
        // Channel 1 to 4 EQs are read up to this slider.
        Ch5LPStart = 30
    }

    // The Tags of the top-level menus; an untagged menu reads as 0.
    enum mainMenuTypes
    {
        View = 11,
        Help = 12
    }
}
