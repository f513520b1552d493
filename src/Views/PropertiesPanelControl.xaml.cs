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
        private bool _isDraggingLumaEnd = false;
        private bool _isDraggingRedStart = false;
        private bool _isDraggingRedEnd = false;
        private string? _activeWheelTag = null;
        private List<Button>? _cachedKeyframeButtons = null;
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher thread it belongs to, so its handler can
        /// touch the panel's controls directly.
        /// </summary>
        private DispatcherTimer _audioFxDebounceTimer;

        #region --- NATIVE PLUGIN HOST P/INVOKE ---
        /// <summary>
        /// Without ExactSpelling and with CharSet.Ansi, this binds to LoadLibraryA, so the path is
        /// converted to the system ANSI code page before the call. It returns IntPtr.Zero on
        /// failure. Because SetLastError is set, the cause must be read through
        /// Marshal.GetLastWin32Error straight after the call, before another P/Invoke overwrites
        /// it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Each successful LoadLibrary on a module needs one matching FreeLibrary. When the
        /// module's reference count reaches zero it is unmapped, and every pointer GetProcAddress
        /// returned for it becomes invalid. No delegate built from such a pointer may be invoked
        /// after that. Returns false on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// GetProcAddress exists only as a narrow export with no A or W variant. ExactSpelling
        /// stops the marshaller probing for a suffixed name, and CharSet.Ansi matches the narrow
        /// export names it expects. It returns IntPtr.Zero when the export is absent, and names are
        /// matched case-sensitively.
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
        /// Public, unlike the other audio tabs, so code outside this assembly can reach it.
        /// </summary>
        public RadioButton TabAudioPlugin;
        private RadioButton TabActiveFX;
        private RadioButton TabAudioInfo;
        private ComboBox CmbMixerPresets;
        /// <summary>
        /// The master strip has mute, meter, volume and balance, but no solo button.
        /// </summary>
        private Button BtnMuteMaster;
        private ProgressBar VuMeterMaster;
        private Slider SliderVolMaster;
        private TextBlock TxtVolMaster;
        private Slider SliderBalMaster;
        private TextBlock TxtBalMaster;
        /// <summary>
        /// The track strips V1, V2, A1, A2 and A3 each carry the same seven controls: solo, mute,
        /// meter, volume slider and text, and balance slider and text.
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
        private TextBlock TxtActiveFXBadge;
        private StackPanel ActiveFXListContainer;
        private Border BadgeActiveFXCount;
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
        private RadioButton RadioEffScopeFull;
        private RadioButton RadioEffScopeRegion;
        private FrameworkElement BoxEffRegionInputs;
        private TextBox TxtEffRegionStart;
        private TextBox TxtEffRegionEnd;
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
        private ComboBox CmbPluginTargetChannel;
        private StackPanel SlotsRackContainer;
        private FrameworkElement BoxPluginInspector;
        private TextBlock TxtActivePluginName;
        private TextBlock TxtActivePluginType;
        private CheckBox ChkActivePluginBypass;
        private ComboBox CmbActivePluginPresets;
        private StackPanel DynamicPluginParametersHost;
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
        private Button BtnClipAuditionSound;
        private Button BtnOpenTrackMixer;

        /// <summary>
        /// Internal from here on, so any type in the assembly can reach these controls, not only
        /// this panel.
        /// </summary>
        internal RadioButton TabLumetri;
        internal RadioButton TabColorWheel;
        internal RadioButton TabEffectControls;
        internal RadioButton TabEffects;
        internal RadioButton TabTransitions;
        internal RadioButton TabController;
        internal RadioButton TabTemplate;
        internal RadioButton TabAudio;
        internal ScrollViewer PropertiesMainScrollViewer;
        internal StackPanel PanelEffectControls;
        internal TextBlock ClipNameText;
        internal TextBlock ClipInfoText;
        internal TextBlock ActiveToolBadge;
        internal Expander VideoEffectsExpander;
        internal TextBlock PosX;
        internal TextBlock PosY;
        internal Slider ScaleSlider;
        internal TextBlock ScaleText;
        internal Slider RotationSlider;
        internal TextBlock RotationText;
        internal Slider OpacitySlider;
        internal TextBlock OpacityText;
        internal Slider SpeedSlider;
        internal TextBlock SpeedText;
        internal Expander AudioPropertiesExpander;
        internal Slider AudioVolumeSlider;
        internal TextBlock AudioVolumeText;
        internal Button BtnResetAudioVolume;
        internal CheckBox ChkClipMute;
        internal Slider AudioPanSlider;
        internal TextBlock AudioPanText;
        internal Button BtnResetAudioPan;
        internal Slider AudioSpeedSlider;
        internal TextBlock AudioSpeedText;
        internal Slider AudioFadeInSlider;
        internal TextBlock AudioFadeInText;
        internal Slider AudioFadeOutSlider;
        internal TextBlock AudioFadeOutText;
        internal StackPanel PanelTextProperties;
        internal StackPanel TextSubTabsContainer;
        internal RadioButton TextSubTab_Text;
        internal RadioButton TextSubTab_Anim;
        internal StackPanel SubPanelText;
        internal TextBox TextContentBox;
        internal ComboBox CboFontFamily;
        internal Slider TextFontSizeSlider;
        internal TextBlock TextFontSizeText;
        internal ToggleButton BtnBold;
        internal ToggleButton BtnUnderline;
        internal ToggleButton BtnItalic;
        internal RadioButton BtnCaseUpper;
        internal RadioButton BtnCaseLower;
        internal RadioButton BtnCaseTitle;
        internal ComboBox CboTextColor;
        internal TextBlock TxtCharSpacing;
        internal TextBlock TxtLineSpacing;
        internal RadioButton BtnAlignLeft;
        internal RadioButton BtnAlignCenter;
        internal RadioButton BtnAlignRight;
        internal RadioButton BtnAlignTop;
        internal RadioButton BtnAlignVCenter;
        internal RadioButton BtnAlignBottom;
        internal TextBlock TxtActivePresetName;
        internal ItemsControl TextPresetsHost;
        /// <summary>
        /// Transform pairs an expand toggle with a content stack but has no enable checkbox. The
        /// sections from Blend to Curve below each add an enable checkbox to that pair.
        /// </summary>
        internal ToggleButton BtnTransformExpand;
        internal StackPanel TransformContentStack;
        internal Slider TextScaleSlider;
        internal TextBlock TextScaleText;
        internal CheckBox ChkUniformScale;
        internal TextBlock TxtTextPosX;
        internal TextBlock TxtTextPosY;
        internal Slider TextRotationSlider;
        internal TextBlock TextRotationText;
        internal CheckBox ChkBlend;
        internal ToggleButton BtnBlendExpand;
        internal StackPanel BlendContentStack;
        internal Slider TextOpacitySlider;
        internal TextBlock TextOpacityText;
        internal CheckBox ChkStroke;
        internal ToggleButton BtnStrokeExpand;
        internal StackPanel StrokeContentStack;
        internal ComboBox CboStrokeColor;
        internal Slider TextStrokeThicknessSlider;
        internal TextBlock TextStrokeThicknessText;
        internal CheckBox ChkBackground;
        internal ToggleButton BtnBackgroundExpand;
        internal StackPanel BackgroundContentStack;
        internal ComboBox CboBackgroundColor;
        internal Slider TextBackgroundOpacitySlider;
        internal TextBlock TextBackgroundOpacityText;
        internal CheckBox ChkGlow;
        internal ToggleButton BtnGlowExpand;
        internal StackPanel GlowContentStack;
        internal ComboBox CboGlowColor;
        internal Slider TextGlowRadiusSlider;
        internal TextBlock TextGlowRadiusText;
        internal CheckBox ChkShadow;
        internal ToggleButton BtnShadowExpand;
        internal StackPanel ShadowContentStack;
        internal ComboBox CboShadowColor;
        internal Slider TextShadowBlurSlider;
        internal TextBlock TextShadowBlurText;
        internal Slider TextShadowDepthSlider;
        internal TextBlock TextShadowDepthText;
        internal Slider TextShadowDirectionSlider;
        internal TextBlock TextShadowDirectionText;
        internal CheckBox ChkCurve;
        internal ToggleButton BtnCurveExpand;
        internal StackPanel CurveContentStack;
        internal Slider TextCurveAmountSlider;
        internal TextBlock TextCurveAmountText;
        internal StackPanel SubPanelAnim;
        internal ListBox AnimList;
        internal Button BtnResetTextAnim;
        internal TextBox TxtSearchTextAnim;
        internal StackPanel TextAnimCategoryTabsPanel;
        internal RadioButton AnimCatAll;
        internal RadioButton AnimCatIn;
        internal RadioButton AnimCatOut;
        internal RadioButton AnimCatLoop;
        internal RadioButton AnimCatKinetic;
        internal TextBlock TxtActiveTextAnimInfo;
        internal Button BtnPreviewTextAnim;
        internal Slider AnimSpeedSlider;
        internal TextBlock AnimSpeedText;
        internal Slider SliderTextLoopSpeed;
        internal TextBlock TextLoopSpeedText;
        internal ItemsControl TextAnimationCardsHost;
        internal StackPanel PanelLumetriColor;
        internal RadioButton SubTabPresets;
        internal RadioButton SubTabBasic;
        internal RadioButton SubTabColorWheel;
        internal RadioButton SubTabHsl;
        internal RadioButton SubTabCurves;
        internal Button BtnResetColorControls;
        internal StackPanel SubPanelPresets;
        internal TextBlock TxtFilterIntensity;
        internal Slider FilterIntensitySlider;
        internal StackPanel FilterCategoryTabsPanel;
        internal RadioButton FilterCatAll;
        internal RadioButton FilterCatCinematic;
        internal RadioButton FilterCatVintage;
        internal RadioButton FilterCatTone;
        internal RadioButton FilterCatBW;
        internal ItemsControl FilterPresetsHost;
        internal StackPanel SubPanelBasic;
        internal Slider TempSlider;
        internal TextBlock TempText;
        internal Slider TintSlider;
        internal TextBlock TintText;
        internal Slider SaturationSlider;
        internal TextBlock SaturationText;
        internal Slider ExposureSlider;
        internal TextBlock ExposureText;
        internal Slider ContrastSlider;
        internal TextBlock ContrastText;
        internal Slider HighlightsSlider;
        internal TextBlock HighlightsText;
        internal Slider ShadowsSlider;
        internal TextBlock ShadowsText;
        internal Slider WhitesSlider;
        internal TextBlock WhitesText;
        internal Slider BlacksSlider;
        internal TextBlock BlacksText;
        internal Slider BrillianceSlider;
        internal TextBlock BrillianceText;
        internal Slider SharpenSlider;
        internal TextBlock SharpenText;
        internal Slider ClaritySlider;
        internal TextBlock ClarityText;
        internal Slider ParticlesSlider;
        internal TextBlock ParticlesText;
        internal Slider FadeSlider;
        internal TextBlock FadeText;
        internal Slider VignetteSlider;
        internal TextBlock VignetteText;
        internal StackPanel SubPanelHsl;
        internal CheckBox HslEnabledCheck;
        internal Button HslKeyframeBtn;
        /// <summary>
        /// There are eight swatch buttons, indexed 0 to 7, but only one hue, saturation and
        /// brightness slider set.
        /// </summary>
        internal Button HslCircle0;
        internal Button HslCircle1;
        internal Button HslCircle2;
        internal Button HslCircle3;
        internal Button HslCircle4;
        internal Button HslCircle5;
        internal Button HslCircle6;
        internal Button HslCircle7;
        internal Slider HslHueSlider;
        internal TextBlock HslHueText;
        internal Slider HslSatSlider;
        internal TextBlock HslSatText;
        internal Slider HslBrightSlider;
        internal TextBlock HslBrightText;
        internal StackPanel SubPanelCurves;
        internal CheckBox CurvesAllCheck;
        internal CheckBox CurvesLumaCheck;
        internal Canvas LumaCurveCanvas;
        /// <summary>
        /// Fully qualified because System.IO is also imported, so a bare Path would be ambiguous
        /// between System.IO.Path and the shape.
        /// </summary>
        internal System.Windows.Shapes.Path LumaCurvePath;
        /// <summary>
        /// The luma and red curves each have one start node and one end node. These match the four
        /// dragging flags at the top of the class.
        /// </summary>
        internal Ellipse LumaNodeStart;
        internal Ellipse LumaNodeEnd;
        internal CheckBox CurvesRedCheck;
        internal Canvas RedCurveCanvas;
        /// <summary>
        /// Qualified for the same reason as LumaCurvePath.
        /// </summary>
        internal System.Windows.Shapes.Path RedCurvePath;
        internal Ellipse RedNodeStart;
        internal Ellipse RedNodeEnd;
        internal StackPanel SubPanelColorWheel;
        internal ComboBox WheelModeCombo;
        internal Slider WheelIntensitySlider;
        internal TextBlock WheelIntensityText;
        internal UniformGrid ColorWheelsUniformGrid;
        /// <summary>
        /// Each of the four wheels, Shadows, Mid, Tint and Offset, has the same seven members:
        /// canvas, image, thumb, luma slider and R, G and B readouts.
        /// </summary>
        internal Canvas WheelShadowsCanvas;
        internal Ellipse WheelShadowsImage;
        internal Ellipse WheelShadowsThumb;
        internal Slider WheelShadowsLumaSlider;
        internal TextBlock WheelShadowsRText;
        internal TextBlock WheelShadowsGText;
        internal TextBlock WheelShadowsBText;
        internal Canvas WheelMidCanvas;
        internal Ellipse WheelMidImage;
        internal Ellipse WheelMidThumb;
        internal Slider WheelMidLumaSlider;
        internal TextBlock WheelMidRText;
        internal TextBlock WheelMidGText;
        internal TextBlock WheelMidBText;
        internal Canvas WheelTintCanvas;
        internal Ellipse WheelTintImage;
        internal Ellipse WheelTintThumb;
        internal Slider WheelTintLumaSlider;
        internal TextBlock WheelTintRText;
        internal TextBlock WheelTintGText;
        internal TextBlock WheelTintBText;
        internal Canvas WheelOffsetCanvas;
        internal Ellipse WheelOffsetImage;
        internal Ellipse WheelOffsetThumb;
        internal Slider WheelOffsetLumaSlider;
        internal TextBlock WheelOffsetRText;
        internal TextBlock WheelOffsetGText;
        internal TextBlock WheelOffsetBText;
        internal StackPanel PanelInfo;
        internal TextBlock InfoDuration;
        internal TextBlock InfoTool;
        internal StackPanel PanelEffects;
        internal TextBox TxtSearchEffects;
        internal StackPanel EffectsCategoryTabsPanel;
        internal RadioButton FxCatAll;
        internal RadioButton FxCatColor;
        internal RadioButton FxCatBlur;
        internal RadioButton FxCatVintage;
        internal RadioButton FxCatStyle;
        internal ItemsControl EffectsCardsHost;
        internal StackPanel PanelTransitions;
        internal Button BtnAddTransitionPlugin;
        internal TextBox TxtSearchTransitions;
        internal StackPanel TransitionCategoryTabsPanel;
        internal RadioButton TransCatAll;
        internal RadioButton TransCatDissolve;
        internal RadioButton TransCatWipe;
        internal RadioButton TransCatMotion;
        internal RadioButton TransCatZoom;
        internal RadioButton TransCatSpin;
        internal RadioButton TransCatIris;
        internal RadioButton TransCatSlice;
        internal RadioButton TransCatGlitch;
        internal TextBlock TxtActiveTransitionInfo;
        internal Button BtnPreviewActiveTransition;
        internal Button BtnRemoveTransition;
        internal Slider SliderTransitionDuration;
        internal TextBlock TxtTransitionDurationValue;
        internal ItemsControl TransitionsCardsHost;
        internal StackPanel PanelCaptions;
        /// <summary>
        /// PasswordBox.Password is not a dependency property. The key cannot be data-bound and has
        /// to be read and written from code.
        /// </summary>
        internal PasswordBox CaptionGoogleApiKeyBox;
        /// <summary>
        /// PasswordBox offers no placeholder text of its own.
        /// </summary>
        internal TextBlock CaptionApiKeyWatermark;
        internal ComboBox CaptionLanguageSelect;
        internal ComboBox CaptionAnimationSelect;
        internal Button BtnGenerateCaptions;
        internal Button BtnTranslateCaptions;
        internal Border DetectedLangBanner;
        internal TextBlock DetectedLangBannerText;
        internal Grid TranscribeProgressGrid;
        internal TextBlock TranscribeStatusText;
        internal ProgressBar TranscribeProgressBar;
        internal ListBox CaptionsEditList;
        internal StackPanel PanelCaptionsStyle;
        internal Slider CaptionSizeSlider;
        internal ComboBox CaptionColorSelect;
        internal Slider CaptionBgOpacitySlider;
        internal Button BtnResetCaptionStyle;
        internal StackPanel PanelGraphicsTemplates;
        internal StackPanel TemplateCategoryTabsPanel;
        internal RadioButton TplCatAll;
        internal RadioButton TplCatIntro;
        internal RadioButton TplCatLower;
        internal RadioButton TplCatTitle;
        internal RadioButton TplCatCaption;
        internal RadioButton TplCatOutro;
        internal RadioButton TplCatKinetic;
        internal ItemsControl TemplateCardsHost;
        internal TextBlock StatusText;
    }
}
