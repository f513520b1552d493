/*
 * Holds the state of the properties panel, a WPF UserControl declared as a partial class. It keeps
 * drag flags for the luma and red start and end handles, a color-wheel tag, a cached keyframe
 * button list, a debounce timer for audio effects, and the clip, filter preset and plugin slot
 * currently in use. It also holds references to the controls of the audio mixer, effects, plugin
 * rack, active FX list and clip audio sections. Three kernel32 imports let the class load a native
 * library, look up an export by name and release the library. Every bool flag starts false and
 * every nullable selection starts null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.IO;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.ViewModels;
using NAudio.Dsp;
using System.Windows.Threading;
using PeltaTix.Helpers;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;
using Whisper.net.Ggml;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        // --- ESTADOS INTERNOS DE DRAGGING ---
        private bool _isDraggingLumaStart = false;
        /// <summary>
        /// Luma and red each have their own pair of start and end flags.
        /// </summary>
        private bool _isDraggingLumaEnd = false;
        private bool _isDraggingRedStart = false;
        private bool _isDraggingRedEnd = false;
        private string? _activeWheelTag = null;
        private List<Button>? _cachedKeyframeButtons = null;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread that created it, so a Tick
        /// handler can update these controls directly without marshalling.
        /// </summary>
        private DispatcherTimer _audioFxDebounceTimer;

        #region --- NATIVE PLUGIN HOST P/INVOKE ---
        /// <summary>
        /// CharSet.Ansi without ExactSpelling lets the marshaller bind to the ANSI export
        /// LoadLibraryA. It returns IntPtr.Zero on failure, and SetLastError keeps the Win32 error
        /// code for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Decrements the module's reference count, and the library is unloaded only when that
        /// count reaches zero. Any function pointer taken from the module becomes invalid once it
        /// is unloaded.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// ExactSpelling is needed because kernel32 exports GetProcAddress only under that exact
        /// name, with no A or W variant, and export names are ANSI. It returns IntPtr.Zero when the
        /// name is not exported.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        #endregion
        private TimelineClip? _loadedClip = null;
        private bool _isUpdatingUI = false;
        private bool _isAuditioningClip = false;
        private FilterPresetItem? _selectedFilterPreset = null;
        private AudioPluginSlotItem? _activeEditingSlot = null;

        // --- NAMED ELEMENTS ---
        private StackPanel PanelAudioMixer;
        private StackPanel PanelAudioEffects;
        private StackPanel PanelAudioPlugin;
        private StackPanel PanelActiveFX;
        private RadioButton TabAudioEffects;
        /// <summary>
        /// The only public field in this list, so code outside the class can reach the plugin tab
        /// button while the other tabs stay private.
        /// </summary>
        public RadioButton TabAudioPlugin;
        private RadioButton TabActiveFX;
        private RadioButton TabAudioInfo;
        /// <summary>
        /// The master strip has a preset ComboBox, mute, VU meter, volume and balance, but no solo
        /// button. Each Slider is paired with the TextBlock declared right after it.
        /// </summary>
        private ComboBox CmbMixerPresets;
        private Button BtnMuteMaster;
        private ProgressBar VuMeterMaster;
        private Slider SliderVolMaster;
        private TextBlock TxtVolMaster;
        private Slider SliderBalMaster;
        private TextBlock TxtBalMaster;
        /// <summary>
        /// Tracks V1, V2, A1, A2 and A3 each repeat the same seven controls in the same order:
        /// solo, mute, VU meter, volume slider and text, balance slider and text.
        /// </summary>
        private Button BtnSoloV1;
        private Button BtnMuteV1;
        private ProgressBar VuMeter_V1;
        private Slider SliderVolV1;
        private TextBlock TxtVolV1;
        private Slider SliderBalV1;
        private TextBlock TxtBalV1;
        private Button BtnSoloV2;
        private Button BtnMuteV2;
        private ProgressBar VuMeter_V2;
        private Slider SliderVolV2;
        private TextBlock TxtVolV2;
        private Slider SliderBalV2;
        private TextBlock TxtBalV2;
        private Button BtnSoloA1;
        private Button BtnMuteA1;
        private ProgressBar VuMeter_A1;
        private Slider SliderVolA1;
        private TextBlock TxtVolA1;
        private Slider SliderBalA1;
        private TextBlock TxtBalA1;
        private Button BtnSoloA2;
        private Button BtnMuteA2;
        private ProgressBar VuMeter_A2;
        private Slider SliderVolA2;
        private TextBlock TxtVolA2;
        private Slider SliderBalA2;
        private TextBlock TxtBalA2;
        private Button BtnSoloA3;
        private Button BtnMuteA3;
        private ProgressBar VuMeter_A3;
        private Slider SliderVolA3;
        private TextBlock TxtVolA3;
        private Slider SliderBalA3;
        private TextBlock TxtBalA3;
        /// <summary>
        /// Active FX tab: the badge text, the container that holds the list, and the Border around
        /// the count badge.
        /// </summary>
        private TextBlock TxtActiveFXBadge;
        private StackPanel ActiveFXListContainer;
        private Border BadgeActiveFXCount;
        /// <summary>
        /// Clip-level audio: name, volume, pan, fade-in and fade-out, each value shown by its own
        /// TextBlock.
        /// </summary>
        private Border SectionClipAudioProps;
        private TextBlock TxtSelectedClipAudioName;
        private Slider SliderClipVolume;
        private TextBlock TxtClipVolume;
        private Slider SliderClipPan;
        private TextBlock TxtClipPan;
        private Slider SliderClipFadeIn;
        private TextBlock TxtClipFadeIn;
        private Slider SliderClipFadeOut;
        private TextBlock TxtClipFadeOut;
        private TextBlock TxtAudioEffectTarget;
        private ComboBox CmbAudioEffectSelect;
        private CheckBox ChkAudioEffectEnable;
        /// <summary>
        /// Two RadioButtons choose between the full clip and a region. The region's start and end
        /// come in as raw TextBox text, so they arrive as strings, not numbers.
        /// </summary>
        private RadioButton RadioEffScopeFull;
        private RadioButton RadioEffScopeRegion;
        private FrameworkElement BoxEffRegionInputs;
        private TextBox TxtEffRegionStart;
        private TextBox TxtEffRegionEnd;
        /// <summary>
        /// Every effect group follows one pattern: a container typed as FrameworkElement, an enable
        /// CheckBox, then Slider and TextBlock pairs. The bass/treble and reverb groups also carry
        /// a header TextBlock.
        /// </summary>
        private FrameworkElement BoxBassTrebleControls;
        private TextBlock TxtBoostHeader;
        private CheckBox ChkBassTrebleEnable;
        private Slider SliderAudioGain;
        private TextBlock TxtAudioGain;
        private Slider SliderAudioFreq;
        private TextBlock TxtAudioFreq;
        private FrameworkElement BoxEqControls;
        private CheckBox ChkEqEnable;
        private Slider SliderEqLow;
        private TextBlock TxtEqLow;
        private Slider SliderEqMid;
        private TextBlock TxtEqMid;
        private Slider SliderEqHigh;
        private TextBlock TxtEqHigh;
        private FrameworkElement BoxReverbControls;
        private TextBlock TxtReverbHeader;
        private CheckBox ChkReverbEnable;
        private Slider SliderReverbMix;
        private TextBlock TxtReverbMix;
        private Slider SliderReverbRoom;
        private TextBlock TxtReverbRoom;
        private FrameworkElement BoxEchoControls;
        private CheckBox ChkEchoEnable;
        private Slider SliderEchoDelay;
        private TextBlock TxtEchoDelay;
        private Slider SliderEchoDecay;
        private TextBlock TxtEchoDecay;
        private FrameworkElement BoxNoiseReductionControls;
        private CheckBox ChkNoiseReductionEnable;
        private Slider SliderNoiseReduction;
        private TextBlock TxtNoiseReduction;
        private FrameworkElement BoxDynamicsControls;
        private CheckBox ChkCompEnable;
        private Slider SliderDynThresh;
        private TextBlock TxtDynThresh;
        private Slider SliderDynRatio;
        private TextBlock TxtDynRatio;
        private FrameworkElement BoxPitchControls;
        private CheckBox ChkPitchEnable;
        private Slider SliderPitchShift;
        private TextBlock TxtPitchShift;
        /// <summary>
        /// Plugin rack: the ComboBox for the target channel, the container for the slots, and the
        /// inspector for the selected plugin.
        /// </summary>
        private ComboBox CmbPluginTargetChannel;
        private StackPanel SlotsRackContainer;
        private FrameworkElement BoxPluginInspector;
        private TextBlock TxtActivePluginName;
        private TextBlock TxtActivePluginType;
        private CheckBox ChkActivePluginBypass;
        private ComboBox CmbActivePluginPresets;
        private StackPanel DynamicPluginParametersHost;
        /// <summary>
        /// These are the plugin inspector's built-in EQ, reverb, compressor and pitch controls.
        /// Unlike the effect groups, each TextBlock is declared before its Slider.
        /// </summary>
        private CheckBox ChkPluginEqEnable;
        private TextBlock TxtPluginEqLow;
        private Slider SliderPluginEqLow;
        private TextBlock TxtPluginEqMid;
        private Slider SliderPluginEqMid;
        private TextBlock TxtPluginEqHigh;
        private Slider SliderPluginEqHigh;
        private CheckBox ChkPluginReverbEnable;
        private TextBlock TxtPluginReverbMix;
        private Slider SliderPluginReverbMix;
        private TextBlock TxtPluginReverbRoom;
        private Slider SliderPluginReverbRoom;
        private CheckBox ChkPluginCompEnable;
        private TextBlock TxtPluginCompThresh;
        private Slider SliderPluginCompThresh;
        private TextBlock TxtPluginCompRatio;
        private Slider SliderPluginCompRatio;
        private CheckBox ChkPluginPitchEnable;
        private TextBlock TxtPluginPitchSemi;
        private Slider SliderPluginPitchSemi;
        private StackPanel DynamicAudioPluginsContainer;
        /// <summary>
        /// Clip EQ pairs an enable CheckBox with a preset ComboBox and three band sliders. Denoise,
        /// compressor and reverb each get one Slider with its TextBlock.
        /// </summary>
        private CheckBox ChkClipEqEnable;
        private ComboBox CmbClipEqPreset;
        private Slider SliderClipEqLow;
        private TextBlock TxtClipEqLow;
        private Slider SliderClipEqMid;
        private TextBlock TxtClipEqMid;
        private Slider SliderClipEqHigh;
        private TextBlock TxtClipEqHigh;
        private Slider SliderClipDenoise;
        private TextBlock TxtClipDenoise;
        private Slider SliderClipCompressor;
        private TextBlock TxtClipCompressor;
        private Slider SliderClipReverb;
        private TextBlock TxtClipReverb;
        /// <summary>
        /// Clip audition button, plus a button that opens the track mixer.
        /// </summary>
        private Button BtnClipAuditionSound;
        private Button BtnOpenTrackMixer;
    }
}
