/*
 * Builds the whole properties panel in code: a row of tab radios at the top, a status line at the
 * bottom, and a scroll viewer whose single stack holds every section. The constructor calls
 * InitializeComponent first, so every control field is assigned before the populate and initialise
 * calls that follow. Each Build method adds one section to that stack and stores the controls it
 * needs in fields. Small helpers create a control, add it to a parent, wire one handler and return
 * it, so a row reads as a chain. Shared handlers tell controls apart by strings put in their Tag,
 * such as a keyframed property name, a "Name|step" spin pair or a track id, and SetSliderRanges
 * runs last, once every slider exists with its handler attached.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using PeltaTix.Services;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Control fields for the elements other members need to reach. Each is assigned once, in
        /// InitializeComponent or a Build method it calls, and is null before that. Controls that
        /// only raise events, such as most action buttons, get no field.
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
        internal System.Windows.Shapes.Path LumaCurvePath;
        internal Ellipse LumaNodeStart;
        internal Ellipse LumaNodeEnd;
        internal CheckBox CurvesRedCheck;
        internal Canvas RedCurveCanvas;
        internal System.Windows.Shapes.Path RedCurvePath;
        internal Ellipse RedNodeStart;
        internal Ellipse RedNodeEnd;
        internal StackPanel SubPanelColorWheel;
        internal ComboBox WheelModeCombo;
        internal Slider WheelIntensitySlider;
        internal TextBlock WheelIntensityText;
        internal UniformGrid ColorWheelsUniformGrid;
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
        /// A PasswordBox masks what is typed and gives its text only through the Password property,
        /// which cannot be bound, so changes are followed through the PasswordChanged event wired
        /// in BuildCaptionsPanels.
        /// </summary>
        internal PasswordBox CaptionGoogleApiKeyBox;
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

        /// <summary>
        /// Order matters here. InitializeComponent assigns every control field and card host, and
        /// only then do the populate, preset, template and plug-in calls run, so any of them that
        /// reads a control field finds it assigned. SetSliderRanges inside InitializeComponent
        /// already raises some slider handlers, so those handlers run before any of the later
        /// calls.
        /// </summary>
        public PropertiesPanelControl()
        {
            InitializeComponent();
            PopulateEffects();
            PopulateTransitions();
            PopulateFilterPresets();
            PopulateTextAnimations();
            InitializeTextPresets();
            InitializeGraphicsTemplates();
            LoadInstalledAudioPlugins();
        }

        /// <summary>
        /// The eleven tab radios share the strip and have no GroupName, so WPF groups them by
        /// parent: checking one clears the others, and each raises RightTab_Changed through
        /// Checked. No tab is checked here. The docking order sets the frame: tab strip at the top,
        /// then StatusText at the bottom, then the scroll viewer. The scroll viewer is added last,
        /// and a DockPanel fills the remaining space with its last child by default. Sections stack
        /// into one body in Build order with no Visibility set, and SetSliderRanges comes after
        /// every Build call because it reaches sliders in all of them.
        /// </summary>
        private void InitializeComponent()
        {
            var root = new DockPanel();

            var tabStrip = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(tabStrip, Dock.Top);
            root.Children.Add(tabStrip);
            TabLumetri = WithContent(AddRadio(tabStrip, RightTab_Changed), "Color");
            TabColorWheel = WithContent(AddRadio(tabStrip, RightTab_Changed), "Wheels");
            TabEffectControls = WithContent(AddRadio(tabStrip, RightTab_Changed), "Controls");
            TabEffects = WithContent(AddRadio(tabStrip, RightTab_Changed), "Effects");
            TabTransitions = WithContent(AddRadio(tabStrip, RightTab_Changed), "Transitions");
            TabController = WithContent(AddRadio(tabStrip, RightTab_Changed), "Text");
            TabTemplate = WithContent(AddRadio(tabStrip, RightTab_Changed), "Templates");
            TabAudio = WithContent(AddRadio(tabStrip, RightTab_Changed), "Audio");
            TabAudioEffects = WithContent(AddRadio(tabStrip, RightTab_Changed), "Audio FX");
            TabAudioPlugin = WithContent(AddRadio(tabStrip, RightTab_Changed), "Plug-ins");
            TabActiveFX = WithContent(AddRadio(tabStrip, RightTab_Changed), "Active FX");

            StatusText = new TextBlock();
            DockPanel.SetDock(StatusText, Dock.Bottom);
            root.Children.Add(StatusText);

            PropertiesMainScrollViewer = new ScrollViewer();
            PropertiesMainScrollViewer.PreviewMouseWheel += PropertiesMainScrollViewer_PreviewMouseWheel;
            root.Children.Add(PropertiesMainScrollViewer);

            var body = new StackPanel();
            PropertiesMainScrollViewer.Content = body;

            BuildEffectControlsPanel(body);
            BuildAudioPanels(body);
            BuildTextPanel(body);
            BuildLumetriPanel(body);
            BuildInfoPanel(body);
            BuildEffectsPanel(body);
            BuildTransitionsPanel(body);
            BuildCaptionsPanels(body);
            BuildTemplatesPanel(body);
            SetSliderRanges();

            Content = root;
        }

        /// <summary>
        /// Builds the clip controls section: name and info texts, the export button, a video
        /// expander with transform and speed rows, and an audio expander that also holds the clip
        /// EQ and dynamics rows and the whole track mixer.
        /// </summary>
        private void BuildEffectControlsPanel(Panel body)
        {
            PanelEffectControls = AddTo(body, new StackPanel());
            ClipNameText = AddText(PanelEffectControls);
            ClipInfoText = AddText(PanelEffectControls);
            ActiveToolBadge = AddText(PanelEffectControls);
            // The editor listens to ExportRequested, which this button raises.
            WithContent(AddButton(PanelEffectControls, Export_Click), "Export");

            // An Expander holds a single Content, so a StackPanel is set as that content and all
            // the video rows go into the stack.
            VideoEffectsExpander = AddTo(PanelEffectControls, new Expander());
            var video = new StackPanel();
            VideoEffectsExpander.Content = video;

            // Position is shown only as two TextBlocks. It has no slider and no keyframe button,
            // so PosX and PosY are written directly by whatever code updates them.
            var positionRow = AddRow(video);
            AddCaption(positionRow, "Position");
            PosX = AddText(positionRow);
            PosY = AddText(positionRow);

            var scaleRow = AddRow(video);
            AddCaption(scaleRow, "Scale");
            // Scale, rotation, opacity and speed share Slider_ValueChanged with the fifteen Basic
            // grading sliders in BuildLumetriPanel, so one handler receives events from all
            // nineteen, and the sender is what distinguishes them.
            ScaleSlider = AddSlider(scaleRow, Slider_ValueChanged);
            ScaleText = AddText(scaleRow);
            AddKeyframeButton(scaleRow, "Scale");

            var rotationRow = AddRow(video);
            AddCaption(rotationRow, "Rotation");
            RotationSlider = AddSlider(rotationRow, Slider_ValueChanged);
            RotationText = AddText(rotationRow);
            AddKeyframeButton(rotationRow, "Rotation");

            var opacityRow = AddRow(video);
            AddCaption(opacityRow, "Opacity");
            OpacitySlider = AddSlider(opacityRow, Slider_ValueChanged);
            OpacityText = AddText(opacityRow);
            AddKeyframeButton(opacityRow, "Opacity");

            // Speed has no keyframe button, unlike the three rows above it.
            var speedRow = AddRow(video);
            AddCaption(speedRow, "Speed");
            SpeedSlider = AddSlider(speedRow, Slider_ValueChanged);
            SpeedText = AddText(speedRow);

            // The audio expander sits beside the video one inside PanelEffectControls, and every
            // audio row, the EQ and the mixer are placed in its stack.
            AudioPropertiesExpander = AddTo(PanelEffectControls, new Expander());
            var audio = new StackPanel();
            AudioPropertiesExpander.Content = audio;

            var volumeRow = AddRow(audio);
            AddCaption(volumeRow, "Volume");
            // Volume shares AudioSlider_ValueChanged with the AudioSpeed, FadeIn and FadeOut rows,
            // which get it through AddAudioSliderRow. Pan has its own handler.
            AudioVolumeSlider = AddSlider(volumeRow, AudioSlider_ValueChanged);
            AudioVolumeText = AddText(volumeRow);
            BtnResetAudioVolume = WithContent(AddButton(volumeRow, BtnResetAudioVolume_Click), "Reset");
            AddKeyframeNavigation(volumeRow, "Volume");

            // Mute listens to Checked and Unchecked, not Click. Its handler therefore also runs
            // when IsChecked is set from code, while check boxes made by AddCheck react only to a
            // click.
            ChkClipMute = AddTo(audio, new CheckBox { Content = "Mute" });
            ChkClipMute.Checked += ChkClipMute_Changed;
            ChkClipMute.Unchecked += ChkClipMute_Changed;

            var panRow = AddRow(audio);
            AddCaption(panRow, "Pan");
            AudioPanSlider = AddSlider(panRow, AudioPanSlider_ValueChanged);
            AudioPanText = AddText(panRow);
            BtnResetAudioPan = WithContent(AddButton(panRow, BtnResetAudioPan_Click), "Reset");
            // The keyframe Tag is "AudioPan" while the caption is "Pan", so the ◁, ◇ and ▷ buttons
            // here all carry "AudioPan".
            AddKeyframeNavigation(panRow, "AudioPan");

            // With AddAudioSliderRow the keyframe name doubles as the caption, so these rows read
            // "AudioSpeed", "FadeInDuration" and "FadeOutDuration". Each gets ◁ ◇ ▷ buttons tagged
            // with that same name.
            AddAudioSliderRow(audio, "AudioSpeed", out AudioSpeedSlider, out AudioSpeedText);
            AddAudioSliderRow(audio, "FadeInDuration", out AudioFadeInSlider, out AudioFadeInText);
            AddAudioSliderRow(audio, "FadeOutDuration", out AudioFadeOutSlider, out AudioFadeOutText);

            // Clip EQ and dynamics, which LoadClipProperties fills. Preset names are the ones
            // CmbClipEqPreset_SelectionChanged matches.
            ChkClipEqEnable = WithContent(AddCheck(audio, ClipEq_Changed), "EQ");
            // AddComboItems selects "Flat" before it attaches CmbClipEqPreset_SelectionChanged, so
            // building the list does not run the handler.
            CmbClipEqPreset = AddComboItems(audio, CmbClipEqPreset_SelectionChanged, "Flat", "Voice Clarity", "Bass Boost", "Treble Boost", "Acoustic Warmth", "Bright Vocal", "Radio");
            // The three EQ rows share ClipEqSlider_ValueChanged and the three dynamics rows share
            // ClipDynamicsSlider_ValueChanged. AddValueRow adds no spin or keyframe buttons.
            // SetSliderRanges later gives the EQ rows ±15, denoise 0..45, and compressor and
            // reverb 0..100.
            AddValueRow(audio, "Eq Low", ClipEqSlider_ValueChanged, out SliderClipEqLow, out TxtClipEqLow);
            AddValueRow(audio, "Eq Mid", ClipEqSlider_ValueChanged, out SliderClipEqMid, out TxtClipEqMid);
            AddValueRow(audio, "Eq High", ClipEqSlider_ValueChanged, out SliderClipEqHigh, out TxtClipEqHigh);
            AddValueRow(audio, "Denoise", ClipDynamicsSlider_ValueChanged, out SliderClipDenoise, out TxtClipDenoise);
            AddValueRow(audio, "Compressor", ClipDynamicsSlider_ValueChanged, out SliderClipCompressor, out TxtClipCompressor);
            AddValueRow(audio, "Reverb", ClipDynamicsSlider_ValueChanged, out SliderClipReverb, out TxtClipReverb);
            BtnClipAuditionSound = WithContent(AddButton(audio, BtnClipAuditionSound_Click), "▶ Audition Sound");
            BtnOpenTrackMixer = WithContent(AddButton(audio, BtnOpenTrackMixer_Click), "Track Mixer");

            // The track mixer sits in the audio section, which is what the Audio tab shows.
            PanelAudioMixer = AddTo(audio, new StackPanel());
            // The presets are picked by index in CmbMixerPresets_SelectionChanged.
            CmbMixerPresets = AddComboItems(PanelAudioMixer, CmbMixerPresets_SelectionChanged, "Flat", "Vocal", "Cinematic", "Podcast", "Game Trailer");
            // Master passes out _ for its solo because AddMixerStrip hands back null for it. The
            // strip order Master, V1, V2, A1, A2, A3 is the same order as the channel list in
            // CmbPluginTargetChannel.
            AddMixerStrip(PanelAudioMixer, "Master", out _, out BtnMuteMaster, out VuMeterMaster, out SliderVolMaster, out TxtVolMaster, out SliderBalMaster, out TxtBalMaster);
            AddMixerStrip(PanelAudioMixer, "V1", out BtnSoloV1, out BtnMuteV1, out VuMeter_V1, out SliderVolV1, out TxtVolV1, out SliderBalV1, out TxtBalV1);
            AddMixerStrip(PanelAudioMixer, "V2", out BtnSoloV2, out BtnMuteV2, out VuMeter_V2, out SliderVolV2, out TxtVolV2, out SliderBalV2, out TxtBalV2);
            AddMixerStrip(PanelAudioMixer, "A1", out BtnSoloA1, out BtnMuteA1, out VuMeter_A1, out SliderVolA1, out TxtVolA1, out SliderBalA1, out TxtBalA1);
            AddMixerStrip(PanelAudioMixer, "A2", out BtnSoloA2, out BtnMuteA2, out VuMeter_A2, out SliderVolA2, out TxtVolA2, out SliderBalA2, out TxtBalA2);
            AddMixerStrip(PanelAudioMixer, "A3", out BtnSoloA3, out BtnMuteA3, out VuMeter_A3, out SliderVolA3, out TxtVolA3, out SliderBalA3, out TxtBalA3);
            // Add Track and Reset Mixer are not stored in fields. Only the tree and their Click
            // handlers reach them.
            var mixerActions = AddRow(PanelAudioMixer);
            WithContent(AddButton(mixerActions, BtnAddTrackFromMixer_Click), "Add Track");
            WithContent(AddButton(mixerActions, BtnResetAudioMixer_Click), "Reset Mixer");

            // The selected clip's own level, pan and fades, as UpdateAudioMixerUI shows them.
            var clipAudio = new StackPanel();
            // The Border around the clip's own rows is kept in SectionClipAudioProps, so the whole
            // block can be handled as one element. All four rows share ClipAudio_ValueChanged.
            // Only Volume (0..400) and Pan (±100) are ranged in SetSliderRanges, so the two fade
            // rows keep the default 0..10.
            SectionClipAudioProps = AddTo(PanelAudioMixer, new Border { Child = clipAudio });
            TxtSelectedClipAudioName = AddText(clipAudio);
            AddValueRow(clipAudio, "Volume", ClipAudio_ValueChanged, out SliderClipVolume, out TxtClipVolume);
            AddValueRow(clipAudio, "Pan", ClipAudio_ValueChanged, out SliderClipPan, out TxtClipPan);
            AddValueRow(clipAudio, "Fade In", ClipAudio_ValueChanged, out SliderClipFadeIn, out TxtClipFadeIn);
            AddValueRow(clipAudio, "Fade Out", ClipAudio_ValueChanged, out SliderClipFadeOut, out TxtClipFadeOut);
        }

        /// <summary>
        /// The audio effect, plug-in rack and active FX sections, shown by their own tabs.
        /// </summary>
        private void BuildAudioPanels(Panel body)
        {
            // Starts the audio effect section. Its combo starts on index 0, the bypass entry, and
            // that first selection happens before the handler is attached.
            PanelAudioEffects = AddTo(body, new StackPanel());
            TxtAudioEffectTarget = AddText(PanelAudioEffects);
            // Index 0 is the bypass entry the handlers test for. The other names hold the words
            // UpdateAudioEffectControlVisibility and AudioEffectsEngine look for.
            CmbAudioEffectSelect = AddComboItems(PanelAudioEffects, CmbAudioEffectSelect_SelectionChanged, "None (Bypass)", "Equalizer", "Bass Boost", "Treble Boost", "High-Pass", "Low-Pass", "Reverb", "Chorus", "Echo", "Delay", "Noise Reduction", "Compressor", "Limiter", "De-Esser", "Pitch Shift", "Vocal Clarity");
            // The section's enable box, every AddEffectBox enable check and every effect slider
            // share AudioEffectParam_Changed, so a click or slider move anywhere in the effect
            // blocks reaches one handler.
            ChkAudioEffectEnable = WithContent(AddCheck(PanelAudioEffects, AudioEffectParam_Changed), "Enable Effect");
            var scopeRow = AddRow(PanelAudioEffects);
            // The two scope radios are alone in scopeRow, so WPF groups just these two: checking
            // Region clears Full Clip. Neither starts checked, and both raise EffScope_Changed
            // through Checked.
            RadioEffScopeFull = WithContent(AddRadio(scopeRow, EffScope_Changed), "Full Clip");
            RadioEffScopeRegion = WithContent(AddRadio(scopeRow, EffScope_Changed), "Region");
            // The region inputs go into their own stack, also stored in BoxEffRegionInputs, so the
            // start and end boxes and the preset buttons form one block.
            var region = AddTo(PanelAudioEffects, new StackPanel());
            BoxEffRegionInputs = region;
            var regionRow = AddRow(region);
            AddCaption(regionRow, "Start");
            // Start and End are free-text boxes sharing EffRegion_TextChanged. TextChanged fires
            // on every edit, so the handler also sees partial input such as "1." while it is
            // typed.
            TxtEffRegionStart = AddTextBox(regionRow, EffRegion_TextChanged);
            WithContent(AddButton(regionRow, BtnSetEffStartToPlayhead_Click), "Start at Playhead");
            AddCaption(regionRow, "End");
            TxtEffRegionEnd = AddTextBox(regionRow, EffRegion_TextChanged);
            WithContent(AddButton(regionRow, BtnSetEffEndToPlayhead_Click), "End at Playhead");
            // BtnEffRegionPreset_Click reads "Full" or a length in seconds from the Tag.
            var regionPresets = AddRow(region);
            foreach (var tag in new[] { "Full", "2", "5" })
            {
                // WithContent returns the button, so the Tag is set in the same expression.
                // Caption and Tag are the same string, for example "5" for both.
                WithContent(AddButton(regionPresets, BtnEffRegionPreset_Click), tag).Tag = tag;
            }

            // Each effect block is a stack opening with its own Enable check. The stack is also
            // stored in a Box field, so the block can be addressed as a whole.
            var boost = AddEffectBox(PanelAudioEffects, out ChkBassTrebleEnable);
            BoxBassTrebleControls = boost;
            // Only the boost and reverb blocks get a header text, kept in TxtBoostHeader and
            // TxtReverbHeader.
            TxtBoostHeader = AddText(boost);
            AddValueRow(boost, "Audio Gain", AudioEffectParam_Changed, out SliderAudioGain, out TxtAudioGain);
            AddValueRow(boost, "Audio Freq", AudioEffectParam_Changed, out SliderAudioFreq, out TxtAudioFreq);
            var eq = AddEffectBox(PanelAudioEffects, out ChkEqEnable);
            BoxEqControls = eq;
            AddValueRow(eq, "Eq Low", AudioEffectParam_Changed, out SliderEqLow, out TxtEqLow);
            AddValueRow(eq, "Eq Mid", AudioEffectParam_Changed, out SliderEqMid, out TxtEqMid);
            AddValueRow(eq, "Eq High", AudioEffectParam_Changed, out SliderEqHigh, out TxtEqHigh);
            var reverb = AddEffectBox(PanelAudioEffects, out ChkReverbEnable);
            BoxReverbControls = reverb;
            TxtReverbHeader = AddText(reverb);
            AddValueRow(reverb, "Reverb Mix", AudioEffectParam_Changed, out SliderReverbMix, out TxtReverbMix);
            AddValueRow(reverb, "Reverb Room", AudioEffectParam_Changed, out SliderReverbRoom, out TxtReverbRoom);
            var echo = AddEffectBox(PanelAudioEffects, out ChkEchoEnable);
            BoxEchoControls = echo;
            AddValueRow(echo, "Echo Delay", AudioEffectParam_Changed, out SliderEchoDelay, out TxtEchoDelay);
            AddValueRow(echo, "Echo Decay", AudioEffectParam_Changed, out SliderEchoDecay, out TxtEchoDecay);
            var noise = AddEffectBox(PanelAudioEffects, out ChkNoiseReductionEnable);
            BoxNoiseReductionControls = noise;
            AddValueRow(noise, "Noise Reduction", AudioEffectParam_Changed, out SliderNoiseReduction, out TxtNoiseReduction);
            var dynamics = AddEffectBox(PanelAudioEffects, out ChkCompEnable);
            BoxDynamicsControls = dynamics;
            AddValueRow(dynamics, "Dyn Thresh", AudioEffectParam_Changed, out SliderDynThresh, out TxtDynThresh);
            AddValueRow(dynamics, "Dyn Ratio", AudioEffectParam_Changed, out SliderDynRatio, out TxtDynRatio);
            var pitch = AddEffectBox(PanelAudioEffects, out ChkPitchEnable);
            BoxPitchControls = pitch;
            AddValueRow(pitch, "Pitch Shift", AudioEffectParam_Changed, out SliderPitchShift, out TxtPitchShift);
            // The four action buttons are not stored in fields; each is reached only through its
            // Click handler.
            var effectActions = AddRow(PanelAudioEffects);
            WithContent(AddButton(effectActions, BtnActivateEffect_Click), "Activate");
            WithContent(AddButton(effectActions, BtnApplyAudioEffectToClip_Click), "Apply to Clip");
            WithContent(AddButton(effectActions, BtnAuditionAudioEffect_Click), "Audition");
            WithContent(AddButton(effectActions, BtnResetAudioEffect_Click), "Reset");

            PanelAudioPlugin = AddTo(body, new StackPanel());
            // SelectPluginTargetChannel finds a channel by the track id in its text.
            CmbPluginTargetChannel = AddComboItems(PanelAudioPlugin, CmbPluginTargetChannel_SelectionChanged, "Master Bus (Main Mix Out)", "V1", "V2", "A1", "A2", "A3");
            // The slot rack, like DynamicPluginParametersHost below, is left empty here and gets
            // its children later.
            SlotsRackContainer = AddTo(PanelAudioPlugin, new StackPanel());
            WithContent(AddButton(PanelAudioPlugin, BtnAuditionVst_Click), "Audition");
            var inspector = AddTo(PanelAudioPlugin, new StackPanel());
            BoxPluginInspector = inspector;
            TxtActivePluginName = AddText(inspector);
            TxtActivePluginType = AddText(inspector);
            // Bypass is wired through Click, so setting IsChecked from code does not run
            // ActivePluginBypass_Changed.
            ChkActivePluginBypass = WithContent(AddCheck(inspector, ActivePluginBypass_Changed), "Bypass");
            WithContent(AddButton(inspector, BtnResetActivePlugin_Click), "Reset");
            DynamicPluginParametersHost = AddTo(inspector, new StackPanel());
            // The plug-in EQ, reverb, compressor and pitch groups are flat rows directly in
            // PanelAudioPlugin, not boxed like the effect blocks. Every check and slider among
            // them shares PluginParam_Changed.
            ChkPluginEqEnable = WithContent(AddCheck(PanelAudioPlugin, PluginParam_Changed), "EQ");
            AddValueRow(PanelAudioPlugin, "Eq Low", PluginParam_Changed, out SliderPluginEqLow, out TxtPluginEqLow);
            AddValueRow(PanelAudioPlugin, "Eq Mid", PluginParam_Changed, out SliderPluginEqMid, out TxtPluginEqMid);
            AddValueRow(PanelAudioPlugin, "Eq High", PluginParam_Changed, out SliderPluginEqHigh, out TxtPluginEqHigh);
            ChkPluginReverbEnable = WithContent(AddCheck(PanelAudioPlugin, PluginParam_Changed), "Reverb");
            AddValueRow(PanelAudioPlugin, "Reverb Mix", PluginParam_Changed, out SliderPluginReverbMix, out TxtPluginReverbMix);
            AddValueRow(PanelAudioPlugin, "Reverb Room", PluginParam_Changed, out SliderPluginReverbRoom, out TxtPluginReverbRoom);
            ChkPluginCompEnable = WithContent(AddCheck(PanelAudioPlugin, PluginParam_Changed), "Compressor");
            AddValueRow(PanelAudioPlugin, "Comp Thresh", PluginParam_Changed, out SliderPluginCompThresh, out TxtPluginCompThresh);
            AddValueRow(PanelAudioPlugin, "Comp Ratio", PluginParam_Changed, out SliderPluginCompRatio, out TxtPluginCompRatio);
            ChkPluginPitchEnable = WithContent(AddCheck(PanelAudioPlugin, PluginParam_Changed), "Pitch");
            AddValueRow(PanelAudioPlugin, "Pitch Semi", PluginParam_Changed, out SliderPluginPitchSemi, out TxtPluginPitchSemi);

            // The active FX section is a badge text, a Refresh and a Bypass All button (neither
            // kept in a field), and ActiveFXListContainer, which starts empty.
            PanelActiveFX = AddTo(body, new StackPanel());
            TxtActiveFXBadge = AddText(PanelActiveFX);
            var activeFxActions = AddRow(PanelActiveFX);
            WithContent(AddButton(activeFxActions, BtnRefreshActiveFX_Click), "Refresh");
            WithContent(AddButton(activeFxActions, BtnBypassAllActiveFX_Click), "Bypass All");
            ActiveFXListContainer = AddTo(PanelActiveFX, new StackPanel());
        }

        /// <summary>
        /// Builds the text section: an Add Text button, a Text and Anim sub-tab pair, then the text
        /// styling sub-panel and the animation sub-panel, in that order.
        /// </summary>
        private void BuildTextPanel(Panel body)
        {
            PanelTextProperties = AddTo(body, new StackPanel());
            WithContent(AddButton(PanelTextProperties, BtnAddTextToTimeline_Click), "Add Text");

            TextSubTabsContainer = AddRow(PanelTextProperties);
            // Both sub-tab radios share TextSubTabsContainer, so they form one group. Their Tags
            // "Text" and "Anim" reach TextSubTab_Checked through the sender.
            TextSubTab_Text = AddTagRadio(TextSubTabsContainer, TextSubTab_Checked, "Text");
            TextSubTab_Anim = AddTagRadio(TextSubTabsContainer, TextSubTab_Checked, "Anim");

            SubPanelText = AddTo(PanelTextProperties, new StackPanel());
            AddCaption(SubPanelText, "Text");
            TextContentBox = AddTextBox(SubPanelText, TextContentBox_TextChanged);
            // The font handler is attached while the combo is empty. Adding items selects nothing,
            // so filling the list raises no SelectionChanged and no font starts selected.
            CboFontFamily = AddCombo(SubPanelText, CboFontFamily_SelectionChanged);
            // The font handler and LoadClipProperties read a font name from each ComboBoxItem's Content.
            foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source))
            {
                // Families are sorted by Source with the default string comparer, so the list is
                // alphabetical by family name.
                CboFontFamily.Items.Add(new ComboBoxItem { Content = family.Source });
            }
            // Caption and spin name are "FontSize" while the keyframe Tag is "TextFontSize". The
            // spin buttons therefore carry "FontSize|-1" and "FontSize|1", and the ◇ button
            // carries "TextFontSize".
            AddSpinSliderRow(SubPanelText, TextFontSizeSlider_ValueChanged, SpinButton_Click, "FontSize", "TextFontSize", out TextFontSizeSlider, out TextFontSizeText);

            var patternRow = AddRow(SubPanelText);
            // Bold, Underline and Italic are independent toggles sharing TextPattern_Click. The
            // handler runs on a click, not when IsChecked is set from code.
            BtnBold = WithContent(AddToggle(patternRow, TextPattern_Click), "B");
            BtnUnderline = WithContent(AddToggle(patternRow, TextPattern_Click), "U");
            BtnItalic = WithContent(AddToggle(patternRow, TextPattern_Click), "I");

            var caseRow = AddRow(SubPanelText);
            // The three case radios form one group in caseRow. AddChoice wires both events: a
            // click on an unchecked radio raises Checked then Click, a click on the already
            // checked one raises only Click, and setting IsChecked to true from code raises only
            // Checked.
            BtnCaseUpper = WithContent(AddChoice(caseRow, TextCase_Checked, TextCase_Click), "TT");
            BtnCaseLower = WithContent(AddChoice(caseRow, TextCase_Checked, TextCase_Click), "tt");
            BtnCaseTitle = WithContent(AddChoice(caseRow, TextCase_Checked, TextCase_Click), "Tt");

            var colorRow = AddRow(SubPanelText);
            AddCaption(colorRow, "Color");
            CboTextColor = AddColorCombo(colorRow, CboTextColor_SelectionChanged);
            // No keyframed property is named for the colour, so this button has no Tag.
            AddButton(colorRow, KeyframeButton_Click).Content = "◇";

            // Character and line spacing have no slider. Each row is a caption, a value text and
            // two spin buttons tagged, for example, "CharSpacing|-1" and "CharSpacing|1".
            TxtCharSpacing = AddSpinText(AddRow(SubPanelText), "CharSpacing");
            TxtLineSpacing = AddSpinText(AddRow(SubPanelText), "LineSpacing");

            var alignRow = AddRow(SubPanelText);
            // The handlers store the radio's Tag as the clip's alignment.
            BtnAlignLeft = WithTag(AddChoice(alignRow, TextAlign_Checked, TextAlign_Click), "Left");
            BtnAlignCenter = WithTag(AddChoice(alignRow, TextAlign_Checked, TextAlign_Click), "Center");
            BtnAlignRight = WithTag(AddChoice(alignRow, TextAlign_Checked, TextAlign_Click), "Right");

            var verticalAlignRow = AddRow(SubPanelText);
            // The vertical radios sit in their own row, so they form a group separate from the
            // horizontal ones, and one of each can be checked at once. They are Click-only, so
            // checking one from code raises nothing.
            BtnAlignTop = WithTag(AddClickRadio(verticalAlignRow, TextVAlign_Click), "Top");
            BtnAlignVCenter = WithTag(AddClickRadio(verticalAlignRow, TextVAlign_Click), "VCenter");
            BtnAlignBottom = WithTag(AddClickRadio(verticalAlignRow, TextVAlign_Click), "Bottom");

            TxtActivePresetName = AddText(SubPanelText);
            TextPresetsHost = AddTo(SubPanelText, new ItemsControl());
            // A preset card is a button carrying its preset's Tag, which is all the click reads.
            var presetCard = new FrameworkElementFactory(typeof(Button));
            // Each generated button binds Content to the item's Name and Tag to its Tag, so preset
            // items need both properties. A missing property leaves the binding empty and throws
            // nothing.
            presetCard.SetBinding(ContentControl.ContentProperty, new Binding("Name"));
            presetCard.SetBinding(FrameworkElement.TagProperty, new Binding("Tag"));
            // The handler is added to the factory, so every button the template generates carries
            // it.
            presetCard.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PresetStyleItem_Click));
            TextPresetsHost.ItemTemplate = new DataTemplate { VisualTree = presetCard };

            // The Transform header holds the expand toggle, Reset and a ◇ tagged "Transform". No
            // handler is attached to the expand toggle in this method.
            var transformHeader = AddRow(SubPanelText);
            AddCaption(transformHeader, "Transform");
            BtnTransformExpand = WithContent(AddTo(transformHeader, new ToggleButton()), "▾");
            WithContent(AddButton(transformHeader, TransformReset_Click), "Reset");
            AddKeyframeButton(transformHeader, "Transform");
            TransformContentStack = AddTo(SubPanelText, new StackPanel());
            // Scale uses "Scale" as both spin name and keyframe Tag, the same keyframe name as the
            // clip Scale row in BuildEffectControlsPanel. The scale row, the uniform check and the
            // rotation row all report to TextTransform_Changed.
            AddSpinSliderRow(TransformContentStack, TextTransform_Changed, SpinButton_Click, "Scale", "Scale", out TextScaleSlider, out TextScaleText);
            ChkUniformScale = WithContent(AddCheck(TransformContentStack, TextTransform_Changed), "Uniform Scale");
            var positionRow = AddRow(TransformContentStack);
            AddCaption(positionRow, "Position");
            // PosX and PosY are text-and-spin pairs with no slider. One ◇ tagged "TextPosition"
            // follows them and covers both.
            TxtTextPosX = AddSpinText(positionRow, "PosX");
            TxtTextPosY = AddSpinText(positionRow, "PosY");
            AddKeyframeButton(positionRow, "TextPosition");
            // Rotation's spin name is "Rotation" and its keyframe Tag is "TextRotation", so its ◇
            // is told apart from the clip Rotation row's, which is tagged "Rotation".
            AddSpinSliderRow(TransformContentStack, TextTransform_Changed, SpinButton_Click, "Rotation", "TextRotation", out TextRotationSlider, out TextRotationText);
            var canvasAlignRow = AddRow(TransformContentStack);
            // Six alignment buttons with one shared handler and no fields. CanvasAlign_Click tells
            // them apart by their Tag.
            foreach (var tag in new[] { "AlignLeftCanvas", "AlignCenterHCanvas", "AlignRightCanvas", "AlignTopCanvas", "AlignCenterVCanvas", "AlignBottomCanvas" })
            {
                // The caption drops "Align" and "Canvas" from the tag: "AlignCenterHCanvas" shows
                // as "CenterH" and "AlignTopCanvas" as "Top", while the Tag keeps the full string.
                WithContent(AddButton(canvasAlignRow, CanvasAlign_Click), tag.Replace("Align", "").Replace("Canvas", "")).Tag = tag;
            }

            // Each option section's check and its sliders share one handler, here
            // TextBlend_Changed, so toggling the section and moving its slider reach the same
            // code. The returned stack is where the section's rows go.
            BlendContentStack = AddOptionSection(SubPanelText, TextBlend_Changed, BlendReset_Click, "TextBlend", out ChkBlend, out BtnBlendExpand);
            AddSpinSliderRow(BlendContentStack, TextBlend_Changed, SpinButton_Click, "Opacity", "TextOpacity", out TextOpacitySlider, out TextOpacityText);

            StrokeContentStack = AddOptionSection(SubPanelText, TextStroke_Changed, StrokeReset_Click, "TextStroke", out ChkStroke, out BtnStrokeExpand);
            // Stroke, background, glow and shadow each get a colour combo over AvailableColors
            // with its own selection handler, separate from the section's value handler.
            CboStrokeColor = AddColorCombo(StrokeContentStack, CboStrokeColor_SelectionChanged);
            AddSpinSliderRow(StrokeContentStack, TextStroke_Changed, SpinButton_Click, "StrokeThickness", "TextStrokeThickness", out TextStrokeThicknessSlider, out TextStrokeThicknessText);

            BackgroundContentStack = AddOptionSection(SubPanelText, TextBackground_Changed, BackgroundReset_Click, "TextBackground", out ChkBackground, out BtnBackgroundExpand);
            CboBackgroundColor = AddColorCombo(BackgroundContentStack, CboBackgroundColor_SelectionChanged);
            AddSpinSliderRow(BackgroundContentStack, TextBackground_Changed, SpinButton_Click, "BgOpacity", "TextBackgroundOpacity", out TextBackgroundOpacitySlider, out TextBackgroundOpacityText);

            GlowContentStack = AddOptionSection(SubPanelText, TextGlow_Changed, GlowReset_Click, "TextGlow", out ChkGlow, out BtnGlowExpand);
            CboGlowColor = AddColorCombo(GlowContentStack, CboGlowColor_SelectionChanged);
            AddSpinSliderRow(GlowContentStack, TextGlow_Changed, SpinButton_Click, "GlowRadius", "TextGlowRadius", out TextGlowRadiusSlider, out TextGlowRadiusText);

            ShadowContentStack = AddOptionSection(SubPanelText, TextShadow_Changed, ShadowReset_Click, "TextShadow", out ChkShadow, out BtnShadowExpand);
            CboShadowColor = AddColorCombo(ShadowContentStack, CboShadowColor_SelectionChanged);
            AddSpinSliderRow(ShadowContentStack, TextShadow_Changed, SpinButton_Click, "ShadowBlur", "TextShadowBlur", out TextShadowBlurSlider, out TextShadowBlurText);
            AddSpinSliderRow(ShadowContentStack, TextShadow_Changed, SpinButton_Click, "ShadowDepth", "TextShadowDepth", out TextShadowDepthSlider, out TextShadowDepthText);
            // The shadow section's three rows all use TextShadow_Changed. Direction uses the spin
            // name "ShadowDir" but the keyframe Tag "TextShadowDirection", and SetSliderRanges
            // gives it 0..360.
            AddSpinSliderRow(ShadowContentStack, TextShadow_Changed, SpinButton_Click, "ShadowDir", "TextShadowDirection", out TextShadowDirectionSlider, out TextShadowDirectionText);

            CurveContentStack = AddOptionSection(SubPanelText, TextCurve_Changed, CurveReset_Click, "TextCurve", out ChkCurve, out BtnCurveExpand);
            AddSpinSliderRow(CurveContentStack, TextCurve_Changed, SpinButton_Click, "CurveAmount", "TextCurveAmount", out TextCurveAmountSlider, out TextCurveAmountText);

            SubPanelAnim = AddTo(PanelTextProperties, new StackPanel());
            // SelectionChanged fires for any change of selection, including one made from code, so
            // AnimList_SelectionChanged also runs when the list is filled or reselected
            // programmatically.
            AnimList = AddTo(SubPanelAnim, new ListBox());
            AnimList.SelectionChanged += AnimList_SelectionChanged;
            BtnResetTextAnim = WithContent(AddButton(SubPanelAnim, BtnResetTextAnim_Click), "Reset");
            AddCaption(SubPanelAnim, "Search");
            // The search box raises TxtSearchTextAnim_TextChanged on every keystroke, and also
            // when its text is set from code.
            TxtSearchTextAnim = AddTextBox(SubPanelAnim, TxtSearchTextAnim_TextChanged);

            TextAnimCategoryTabsPanel = AddRow(SubPanelAnim);
            // The five category radios form one group in TextAnimCategoryTabsPanel, and none
            // starts checked. Each Tag equals its caption, such as "Kinetic".
            AnimCatAll = AddTagRadio(TextAnimCategoryTabsPanel, TextAnimCategory_Checked, "All");
            AnimCatIn = AddTagRadio(TextAnimCategoryTabsPanel, TextAnimCategory_Checked, "In");
            AnimCatOut = AddTagRadio(TextAnimCategoryTabsPanel, TextAnimCategory_Checked, "Out");
            AnimCatLoop = AddTagRadio(TextAnimCategoryTabsPanel, TextAnimCategory_Checked, "Loop");
            AnimCatKinetic = AddTagRadio(TextAnimCategoryTabsPanel, TextAnimCategory_Checked, "Kinetic");

            TxtActiveTextAnimInfo = AddText(SubPanelAnim);
            BtnPreviewTextAnim = WithContent(AddButton(SubPanelAnim, BtnPreviewTextAnim_Click), "Preview");

            var animSpeedRow = AddRow(SubPanelAnim);
            AddCaption(animSpeedRow, "Duration");
            // SetSliderRanges gives this slider 0.1..5. Its starting Value 0 is lifted to 0.1,
            // which runs AnimSpeedSlider_ValueChanged once during construction.
            AnimSpeedSlider = AddSlider(animSpeedRow, AnimSpeedSlider_ValueChanged);
            AnimSpeedText = AddText(animSpeedRow);

            var loopSpeedRow = AddRow(SubPanelAnim);
            AddCaption(loopSpeedRow, "Loop Speed");
            SliderTextLoopSpeed = AddSlider(loopSpeedRow, SliderTextLoopSpeed_ValueChanged);
            TextLoopSpeedText = AddText(loopSpeedRow);

            // Text animation cards get only the single-click handler; no double-click handler is
            // attached.
            TextAnimationCardsHost = AddCardsHost(SubPanelAnim, TextAnimCard_MouseLeftButtonDown);
        }

        /// <summary>
        /// Builds the colour section: five sub-tab radios and a shared Reset, then the Presets,
        /// Basic, HSL, Curves and Color Wheel sub-panels in that order.
        /// </summary>
        private void BuildLumetriPanel(Panel body)
        {
            PanelLumetriColor = AddTo(body, new StackPanel());

            var subTabs = AddRow(PanelLumetriColor);
            // The sub-tab Tags name the sub-panels, such as "ColorWheel" and "Hsl", and
            // ColorSubTab_Checked gets them from the sender. The five radios form one group in
            // subTabs.
            SubTabPresets = AddTagRadio(subTabs, ColorSubTab_Checked, "Presets");
            SubTabBasic = AddTagRadio(subTabs, ColorSubTab_Checked, "Basic");
            SubTabColorWheel = AddTagRadio(subTabs, ColorSubTab_Checked, "ColorWheel");
            SubTabHsl = AddTagRadio(subTabs, ColorSubTab_Checked, "Hsl");
            SubTabCurves = AddTagRadio(subTabs, ColorSubTab_Checked, "Curves");
            // The colour Reset sits under the sub-tab row and above every sub-panel, so one button
            // serves all five.
            BtnResetColorControls = WithContent(AddButton(PanelLumetriColor, ResetColorControls_Click), "Reset");

            SubPanelPresets = AddTo(PanelLumetriColor, new StackPanel());
            // TxtFilterIntensity starts empty and is written elsewhere. The slider under it is set
            // to 100 in SetSliderRanges.
            TxtFilterIntensity = AddText(SubPanelPresets);
            AddCaption(SubPanelPresets, "Intensity");
            FilterIntensitySlider = AddSlider(SubPanelPresets, FilterIntensitySlider_ValueChanged);
            WithContent(AddButton(SubPanelPresets, ResetFilterPreset_Click), "Reset Filter");
            AddCaption(SubPanelPresets, "Search");
            // The filter search box is not stored in a field; its handler gets it only as the
            // sender.
            AddTextBox(SubPanelPresets, TxtSearchFilters_TextChanged);
            FilterCategoryTabsPanel = AddRow(SubPanelPresets);
            FilterCatAll = AddTagRadio(FilterCategoryTabsPanel, FilterCategory_Checked, "All");
            FilterCatCinematic = AddTagRadio(FilterCategoryTabsPanel, FilterCategory_Checked, "Cinematic");
            FilterCatVintage = AddTagRadio(FilterCategoryTabsPanel, FilterCategory_Checked, "Vintage");
            FilterCatTone = AddTagRadio(FilterCategoryTabsPanel, FilterCategory_Checked, "Tone");
            FilterCatBW = AddTagRadio(FilterCategoryTabsPanel, FilterCategory_Checked, "BW");
            FilterPresetsHost = AddCardsHost(SubPanelPresets, FilterPresetCard_MouseLeftButtonDown);

            SubPanelBasic = AddTo(PanelLumetriColor, new StackPanel());
            // All fifteen Basic rows share Slider_ValueChanged and SpinButton_Click and use one
            // string for caption, spin name and keyframe Tag: Temp gives spin Tags "Temp|-1" and
            // "Temp|1" and a ◇ tagged "Temp".
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Temp", "Temp", out TempSlider, out TempText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Tint", "Tint", out TintSlider, out TintText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Saturation", "Saturation", out SaturationSlider, out SaturationText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Exposure", "Exposure", out ExposureSlider, out ExposureText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Contrast", "Contrast", out ContrastSlider, out ContrastText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Highlights", "Highlights", out HighlightsSlider, out HighlightsText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Shadows", "Shadows", out ShadowsSlider, out ShadowsText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Whites", "Whites", out WhitesSlider, out WhitesText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Blacks", "Blacks", out BlacksSlider, out BlacksText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Brilliance", "Brilliance", out BrillianceSlider, out BrillianceText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Sharpen", "Sharpen", out SharpenSlider, out SharpenText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Clarity", "Clarity", out ClaritySlider, out ClarityText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Particles", "Particles", out ParticlesSlider, out ParticlesText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Fade", "Fade", out FadeSlider, out FadeText);
            AddSpinSliderRow(SubPanelBasic, Slider_ValueChanged, SpinButton_Click, "Vignette", "Vignette", out VignetteSlider, out VignetteText);
            // Save Preset follows the last Basic row and is not stored in a field.
            WithContent(AddButton(SubPanelBasic, SavePresetButton_Click), "Save Preset");

            SubPanelHsl = AddTo(PanelLumetriColor, new StackPanel());
            var hslHeader = AddRow(SubPanelHsl);
            // The HSL check is Click-only, so only a user click runs HslEnabled_Click.
            // AddKeyframeButton returns its button, which is kept in HslKeyframeBtn and carries
            // the Tag "Hsl".
            HslEnabledCheck = WithContent(AddCheck(hslHeader, HslEnabled_Click), "HSL");
            WithContent(AddButton(hslHeader, HslReset_Click), "Reset");
            HslKeyframeBtn = AddKeyframeButton(hslHeader, "Hsl");
            var hslCircles = AddRow(SubPanelHsl);
            // Eight circles share one handler, which reads the colour index from the Tag.
            HslCircle0 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Red"), "0");
            HslCircle1 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Orange"), "1");
            HslCircle2 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Yellow"), "2");
            HslCircle3 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Green"), "3");
            HslCircle4 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Aqua"), "4");
            HslCircle5 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Blue"), "5");
            HslCircle6 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Purple"), "6");
            HslCircle7 = WithTag(WithContent(AddButton(hslCircles, HslCircle_Click), "Magenta"), "7");
            // The HSL rows use HslSlider_ValueChanged and HslSpinButton_Click rather than the
            // shared handlers. Their spin Tags read "HslHue|-1", "HslSat|1" and so on. Hue is
            // ranged ±180 and the other two ±100.
            AddSpinSliderRow(SubPanelHsl, HslSlider_ValueChanged, HslSpinButton_Click, "HslHue", "HslHue", out HslHueSlider, out HslHueText);
            AddSpinSliderRow(SubPanelHsl, HslSlider_ValueChanged, HslSpinButton_Click, "HslSat", "HslSat", out HslSatSlider, out HslSatText);
            AddSpinSliderRow(SubPanelHsl, HslSlider_ValueChanged, HslSpinButton_Click, "HslBright", "HslBright", out HslBrightSlider, out HslBrightText);

            SubPanelCurves = AddTo(PanelLumetriColor, new StackPanel());
            var curvesAllRow = AddRow(SubPanelCurves);
            // The Curves, Luma and Red checks share CurvesCheck_Click and are Click-only. The top
            // row's Reset is wired to CurvesResetLuma_Click, the same handler as the Luma row's
            // Reset.
            CurvesAllCheck = WithContent(AddCheck(curvesAllRow, CurvesCheck_Click), "Curves");
            WithContent(AddButton(curvesAllRow, CurvesResetLuma_Click), "Reset");
            var lumaHeader = AddRow(SubPanelCurves);
            CurvesLumaCheck = WithContent(AddCheck(lumaHeader, CurvesCheck_Click), "Luma");
            WithContent(AddButton(lumaHeader, CurvesResetLuma_Click), "Reset");
            // Each curve canvas gets its own down and move handlers plus the shared Curve_MouseUp
            // from AddCurveCanvas. It hands back its path and two end nodes for the curve code to
            // draw.
            LumaCurveCanvas = AddCurveCanvas(SubPanelCurves, LumaCurve_MouseDown, LumaCurve_MouseMove, out LumaCurvePath, out LumaNodeStart, out LumaNodeEnd);
            var redHeader = AddRow(SubPanelCurves);
            CurvesRedCheck = WithContent(AddCheck(redHeader, CurvesCheck_Click), "Red");
            WithContent(AddButton(redHeader, CurvesResetRed_Click), "Reset");
            RedCurveCanvas = AddCurveCanvas(SubPanelCurves, RedCurve_MouseDown, RedCurve_MouseMove, out RedCurvePath, out RedNodeStart, out RedNodeEnd);

            SubPanelColorWheel = AddTo(PanelLumetriColor, new StackPanel());
            // LoadClipProperties selects index 1 for "Log" and 0 otherwise; "Primary" is the reset mode.
            WheelModeCombo = AddComboItems(SubPanelColorWheel, WheelModeCombo_SelectionChanged, "Primary", "Log");
            var intensityRow = AddRow(SubPanelColorWheel);
            AddCaption(intensityRow, "Intensity");
            // Wheel intensity has spin buttons on WheelSpinButton_Click tagged "WheelIntensity|-1"
            // and "WheelIntensity|1", followed by ◁ ◇ ▷ all tagged "WheelIntensity".
            WheelIntensitySlider = AddSlider(intensityRow, WheelIntensitySlider_ValueChanged);
            WheelIntensityText = AddText(intensityRow);
            AddSpinButtons(intensityRow, WheelSpinButton_Click, "WheelIntensity");
            AddKeyframeNavigation(intensityRow, "WheelIntensity");

            // The UniformGrid has no row or column count, so WPF derives a square layout: with 4
            // wheels it uses ceil(√4) = 2 columns and 4 / 2 = 2 rows.
            ColorWheelsUniformGrid = AddTo(SubPanelColorWheel, new UniformGrid());
            // Each AddColorWheel call returns the wheel's canvas and hands back its image, thumb,
            // luma slider and R, G, B texts. The tag string, here "Shadows", is what ties the
            // wheel's events to it.
            WheelShadowsCanvas = AddColorWheel(ColorWheelsUniformGrid, "Shadows", out WheelShadowsImage, out WheelShadowsThumb, out WheelShadowsLumaSlider, out WheelShadowsRText, out WheelShadowsGText, out WheelShadowsBText);
            WheelMidCanvas = AddColorWheel(ColorWheelsUniformGrid, "Mid", out WheelMidImage, out WheelMidThumb, out WheelMidLumaSlider, out WheelMidRText, out WheelMidGText, out WheelMidBText);
            WheelTintCanvas = AddColorWheel(ColorWheelsUniformGrid, "Tint", out WheelTintImage, out WheelTintThumb, out WheelTintLumaSlider, out WheelTintRText, out WheelTintGText, out WheelTintBText);
            WheelOffsetCanvas = AddColorWheel(ColorWheelsUniformGrid, "Offset", out WheelOffsetImage, out WheelOffsetThumb, out WheelOffsetLumaSlider, out WheelOffsetRText, out WheelOffsetGText, out WheelOffsetBText);
        }

        /// <summary>
        /// Builds a small section of two empty texts, InfoDuration and InfoTool, with no handlers.
        /// </summary>
        private void BuildInfoPanel(Panel body)
        {
            PanelInfo = AddTo(body, new StackPanel());
            InfoDuration = AddText(PanelInfo);
            InfoTool = AddText(PanelInfo);
        }

        /// <summary>
        /// Builds the effects browser: a search box, category radios and the card host.
        /// </summary>
        private void BuildEffectsPanel(Panel body)
        {
            PanelEffects = AddTo(body, new StackPanel());
            AddCaption(PanelEffects, "Search");
            // TxtSearchEffects_TextChanged runs on every keystroke and whenever the text is set
            // from code.
            TxtSearchEffects = AddTextBox(PanelEffects, TxtSearchEffects_TextChanged);
            EffectsCategoryTabsPanel = AddRow(PanelEffects);
            // Every effect in the catalogue has the category "All", so only this radio has a Tag.
            FxCatAll = AddTagRadio(EffectsCategoryTabsPanel, FxCategory_Checked, "All");
            FxCatColor = WithContent(AddRadio(EffectsCategoryTabsPanel, FxCategory_Checked), "Color");
            FxCatBlur = WithContent(AddRadio(EffectsCategoryTabsPanel, FxCategory_Checked), "Blur");
            FxCatVintage = WithContent(AddRadio(EffectsCategoryTabsPanel, FxCategory_Checked), "Vintage");
            FxCatStyle = WithContent(AddRadio(EffectsCategoryTabsPanel, FxCategory_Checked), "Style");
            EffectsCardsHost = AddCardsHost(PanelEffects, EffectCard_MouseLeftButtonDown);
        }

        /// <summary>
        /// Builds the transitions browser: a plug-in button, a search box, category radios,
        /// controls for the active transition, a duration slider and the card host.
        /// </summary>
        private void BuildTransitionsPanel(Panel body)
        {
            PanelTransitions = AddTo(body, new StackPanel());
            BtnAddTransitionPlugin = WithContent(AddButton(PanelTransitions, BtnAddTransitionPlugin_Click), "Add Plug-in");
            AddCaption(PanelTransitions, "Search");
            TxtSearchTransitions = AddTextBox(PanelTransitions, TxtSearchTransitions_TextChanged);
            TransitionCategoryTabsPanel = AddRow(PanelTransitions);
            // The nine category radios form one group in TransitionCategoryTabsPanel. As with
            // every AddTagRadio, each Tag equals its caption.
            TransCatAll = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "All");
            TransCatDissolve = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Dissolve");
            TransCatWipe = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Wipe");
            TransCatMotion = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Motion");
            TransCatZoom = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Zoom");
            TransCatSpin = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Spin");
            TransCatIris = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Iris");
            TransCatSlice = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Slice");
            // The glitch family is the one PopulateTransitions files under "Stylised".
            TransCatGlitch = AddTagRadio(TransitionCategoryTabsPanel, TransCategory_Checked, "Stylised");
            TxtActiveTransitionInfo = AddText(PanelTransitions);
            var activeRow = AddRow(PanelTransitions);
            // Preview and Remove are kept in fields, so their state can be changed outside this
            // method.
            BtnPreviewActiveTransition = WithContent(AddButton(activeRow, BtnPreviewActiveTransition_Click), "Preview");
            BtnRemoveTransition = WithContent(AddButton(activeRow, BtnRemoveTransition_Click), "Remove");
            var durationRow = AddRow(PanelTransitions);
            AddCaption(durationRow, "Duration");
            // The duration slider is later ranged 0..5. Its starting Value 0 is already inside, so
            // SetSliderRanges raises no SliderTransitionDuration_ValueChanged.
            SliderTransitionDuration = AddSlider(durationRow, SliderTransitionDuration_ValueChanged);
            TxtTransitionDurationValue = AddText(durationRow);
            // Transition cards get only the single-click handler.
            TransitionsCardsHost = AddCardsHost(PanelTransitions, TransitionCard_MouseLeftButtonDown);
        }

        /// <summary>
        /// Builds two stacks, PanelCaptions and PanelCaptionsStyle, and adds both directly to body,
        /// so the style controls form their own section and do not sit inside the captions one.
        /// </summary>
        private void BuildCaptionsPanels(Panel body)
        {
            PanelCaptions = AddTo(body, new StackPanel());

            var apiKeyLink = new Hyperlink();
            apiKeyLink.RequestNavigate += Hyperlink_RequestNavigate;
            // A Hyperlink is an inline and not a UIElement, so it cannot go through AddTo. It is
            // added to a TextBlock's Inlines instead.
            AddText(PanelCaptions).Inlines.Add(apiKeyLink);

            var apiKeyGrid = AddTo(PanelCaptions, new Grid());
            CaptionGoogleApiKeyBox = AddTo(apiKeyGrid, new PasswordBox());
            // PasswordChanged fires on each change to the masked text, which is the only change
            // notice a PasswordBox gives.
            CaptionGoogleApiKeyBox.PasswordChanged += CaptionGoogleApiKeyBox_PasswordChanged;
            // The key box and this caption share the grid's single cell, so the caption is drawn
            // over the box. With hit testing off, clicks pass through it to the PasswordBox.
            CaptionApiKeyWatermark = AddCaption(apiKeyGrid, "Google Gemini API key");
            CaptionApiKeyWatermark.IsHitTestVisible = false;

            // The pipeline reads a language item's Tag as its code. Besides English, these are the
            // languages that WhisperCaptionService gives their own script or font.
            CaptionLanguageSelect = AddTo(PanelCaptions, new ComboBox());
            foreach (var code in new[] { "auto", "en", "bn", "as", "hi", "mr", "ne", "sa", "pa", "gu", "ta", "te", "kn", "ml", "si", "ur", "ar", "he", "el", "ru", "hy", "ka", "zh", "yue", "ja", "ko", "th", "lo", "km", "my", "bo", "am" })
            {
                // Each item shows the display name that GetLanguageDisplayName returns for its
                // code, called once per code while the list is built, and keeps the raw code, such
                // as "auto", in Tag.
                CaptionLanguageSelect.Items.Add(new ComboBoxItem { Content = WhisperCaptionService.GetLanguageDisplayName(code), Tag = code });
            }
            // Index 0 is "auto". No SelectionChanged handler is attached to this combo, so the
            // selection raises nothing.
            CaptionLanguageSelect.SelectedIndex = 0;
            // Item texts hold the words BtnGenerateCaptions_Click looks for; Typewriter is its default.
            CaptionAnimationSelect = AddComboItems(PanelCaptions, null, "Typewriter", "Fade In", "Pop Up", "Slide Up", "Static");

            var actionRow = AddRow(PanelCaptions);
            BtnGenerateCaptions = WithContent(AddButton(actionRow, BtnGenerateCaptions_Click), "Generate Captions");
            BtnTranslateCaptions = WithContent(AddButton(actionRow, BtnTranslateCaptions_Click), "Translate");

            // The banner text is created before its Border so that it can be both the Border's
            // Child and its own field.
            DetectedLangBannerText = new TextBlock();
            DetectedLangBanner = AddTo(PanelCaptions, new Border { Child = DetectedLangBannerText });

            TranscribeProgressGrid = AddTo(PanelCaptions, new Grid());
            // The grid has two rows: the status text stays in row 0 by default and the progress
            // bar is moved to row 1.
            TranscribeProgressGrid.RowDefinitions.Add(new RowDefinition());
            TranscribeProgressGrid.RowDefinitions.Add(new RowDefinition());
            TranscribeStatusText = AddText(TranscribeProgressGrid);
            TranscribeProgressBar = AddTo(TranscribeProgressGrid, new ProgressBar());
            Grid.SetRow(TranscribeProgressBar, 1);

            CaptionsEditList = AddTo(PanelCaptions, new ListBox());
            // The captions list gets its own PreviewMouseWheel handler, just as the main scroll
            // viewer does.
            CaptionsEditList.PreviewMouseWheel += ListBox_PreviewMouseWheel;
            CaptionsEditList.SelectionChanged += CaptionsEditList_SelectionChanged;
            // Each caption row is a text box over the caption's text; editing it renames the clip.
            var captionRow = new FrameworkElementFactory(typeof(TextBox));
            // TextBox.Text binds two-way by default and writes back to the item when the box loses
            // focus, while CaptionText_Changed runs on every keystroke. The handler can therefore
            // see text the item does not hold yet.
            captionRow.SetBinding(TextBox.TextProperty, new Binding("Text"));
            captionRow.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(CaptionText_Changed));
            CaptionsEditList.ItemTemplate = new DataTemplate { VisualTree = captionRow };

            // The style stack goes straight into body, after PanelCaptions, not inside it.
            PanelCaptionsStyle = AddTo(body, new StackPanel());
            AddCaption(PanelCaptionsStyle, "Caption Size");
            CaptionSizeSlider = AddSlider(PanelCaptionsStyle, CaptionSizeSlider_ValueChanged);
            // White first: the style reset selects index 0.
            CaptionColorSelect = AddComboItems(PanelCaptionsStyle, CaptionColorSelect_SelectionChanged, "White", "Yellow", "Cyan", "Red", "Green");
            AddCaption(PanelCaptionsStyle, "Background Opacity");
            CaptionBgOpacitySlider = AddSlider(PanelCaptionsStyle, CaptionBgOpacitySlider_ValueChanged);
            BtnResetCaptionStyle = WithContent(AddButton(PanelCaptionsStyle, BtnResetCaptionStyle_Click), "Reset Style");
        }

        /// <summary>
        /// Builds the templates browser. It has the only card host with a double-click handler as
        /// well as a single-click one.
        /// </summary>
        private void BuildTemplatesPanel(Panel body)
        {
            PanelGraphicsTemplates = AddTo(body, new StackPanel());
            AddCaption(PanelGraphicsTemplates, "Search");
            AddTextBox(PanelGraphicsTemplates, TxtSearchTemplates_TextChanged);
            TemplateCategoryTabsPanel = AddRow(PanelGraphicsTemplates);
            TplCatAll = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "All");
            TplCatIntro = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "Intro");
            // "Lower Third" contains a space, and its Tag is that exact string.
            TplCatLower = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "Lower Third");
            TplCatTitle = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "Title");
            TplCatCaption = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "Caption");
            TplCatOutro = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "Outro");
            TplCatKinetic = AddTagRadio(TemplateCategoryTabsPanel, TplCategory_Checked, "Kinetic");
            // Insert Template is not stored in a field.
            WithContent(AddButton(PanelGraphicsTemplates, BtnInsertTemplate_Click), "Insert Template");
            TemplateCardsHost = AddCardsHost(PanelGraphicsTemplates, TemplateCard_MouseLeftButtonDown, TemplateCard_DoubleClick);
        }

        /// <summary>
        /// Slider ranges follow the values the handlers and the clip carry: Scale 10..800 and
        /// Volume 0..400 as the preview and timeline clamp them, Rotation within ±360 as
        /// RotateClip keeps it, speed 0.1..10 as the timeline speed dialog allows, Exposure ±5
        /// where the preview saturates, grading, HSL and pan in ±100, audio effect and plug-in
        /// rows as the plug-in inspector ranges them, and noise reduction up to the engine's 45 dB.
        /// The audio fade sliders keep 0..10, which LoadClipProperties narrows per clip. The
        /// caption and filter intensity sliders are read with no clip loaded, so they start at the
        /// values their reset handlers restore.
        /// </summary>
        private void SetSliderRanges()
        {
            // Every slider here starts at Value 0 with its handler attached. When the new Minimum
            // is above 0, the value is lifted and the handler runs during construction: Scale goes
            // 0 → 10 and raises Slider_ValueChanged before any clip is loaded.
            WithRange(ScaleSlider, 10, 800);
            WithRange(RotationSlider, -360, 360);
            WithRange(OpacitySlider, 0, 100);
            // Speed goes 0 → 0.1 and raises Slider_ValueChanged; AudioSpeedSlider below does the
            // same through AudioSlider_ValueChanged.
            WithRange(SpeedSlider, 0.1, 10);
            WithRange(AudioVolumeSlider, 0, 400);
            WithRange(AudioPanSlider, -100, 100);
            WithRange(AudioSpeedSlider, 0.1, 10);
            // The clip EQ rows use ±15, the same span as the effect and plug-in EQ rows below.
            // Their 0 lies inside, so they raise nothing.
            WithRange(SliderClipEqLow, -15, 15);
            WithRange(SliderClipEqMid, -15, 15);
            WithRange(SliderClipEqHigh, -15, 15);
            // Clip denoise and the effect noise reduction row both top out at 45.
            WithRange(SliderClipDenoise, 0, 45);
            WithRange(SliderClipCompressor, 0, 100);
            WithRange(SliderClipReverb, 0, 100);
            // Only the clip's volume and pan are ranged. SliderClipFadeIn and SliderClipFadeOut
            // keep the default 0..10.
            WithRange(SliderClipVolume, 0, 400);
            WithRange(SliderClipPan, -100, 100);

            WithRange(SliderAudioGain, -15, 15);
            // Freq goes 0 → 20 here, which raises AudioEffectParam_Changed once.
            WithRange(SliderAudioFreq, 20, 12000);
            WithRange(SliderEqLow, -15, 15);
            WithRange(SliderEqMid, -15, 15);
            WithRange(SliderEqHigh, -15, 15);
            WithRange(SliderReverbMix, 0, 100);
            WithRange(SliderReverbRoom, 0, 100);
            // Echo delay goes 0 → 10 and raises AudioEffectParam_Changed. Echo decay spans only
            // 0..1, so its values are fractions.
            WithRange(SliderEchoDelay, 10, 1000);
            WithRange(SliderEchoDecay, 0, 1);
            WithRange(SliderNoiseReduction, 0, 45);
            // For -60..0, Maximum 0 is set first, which equals the default Minimum 0, and then
            // Minimum drops to -60. The value 0 stays and no event fires.
            WithRange(SliderDynThresh, -60, 0);
            // Ratio goes 0 → 1 and raises AudioEffectParam_Changed; the plug-in ratio below goes
            // the same way and raises PluginParam_Changed.
            WithRange(SliderDynRatio, 1, 20);
            WithRange(SliderPitchShift, -12, 12);
            WithRange(SliderPluginEqLow, -15, 15);
            WithRange(SliderPluginEqMid, -15, 15);
            WithRange(SliderPluginEqHigh, -15, 15);
            WithRange(SliderPluginReverbMix, 0, 100);
            WithRange(SliderPluginReverbRoom, 0, 100);
            WithRange(SliderPluginCompThresh, -60, 0);
            WithRange(SliderPluginCompRatio, 1, 20);
            WithRange(SliderPluginPitchSemi, -12, 12);

            // Font size goes 0 → 8 and raises TextFontSizeSlider_ValueChanged; text scale on the
            // next line goes 0 → 10 and raises TextTransform_Changed.
            WithRange(TextFontSizeSlider, 8, 200);
            WithRange(TextScaleSlider, 10, 800);
            WithRange(TextRotationSlider, -360, 360);
            WithRange(TextOpacitySlider, 0, 100);
            WithRange(TextStrokeThicknessSlider, 0, 20);
            WithRange(TextBackgroundOpacitySlider, 0, 100);
            WithRange(TextGlowRadiusSlider, 0, 50);
            WithRange(TextShadowBlurSlider, 0, 50);
            WithRange(TextShadowDepthSlider, 0, 20);
            WithRange(TextShadowDirectionSlider, 0, 360);
            WithRange(TextCurveAmountSlider, -100, 100);
            // Both text animation sliders go 0 → 0.1, and each raises its own handler once.
            WithRange(AnimSpeedSlider, 0.1, 5);
            WithRange(SliderTextLoopSpeed, 0.1, 5);

            // 0 already lies in 0..100, so ranging raises nothing. Setting 100 then raises
            // FilterIntensitySlider_ValueChanged once.
            WithRange(FilterIntensitySlider, 0, 100).Value = 100;
            WithRange(TempSlider, -100, 100);
            WithRange(TintSlider, -100, 100);
            WithRange(SaturationSlider, 0, 200);
            // Exposure spans ±5; the other Basic rows are ±100, 0..100, or 0..200 for saturation.
            WithRange(ExposureSlider, -5, 5);
            WithRange(ContrastSlider, -100, 100);
            WithRange(HighlightsSlider, -100, 100);
            WithRange(ShadowsSlider, -100, 100);
            WithRange(WhitesSlider, -100, 100);
            WithRange(BlacksSlider, -100, 100);
            WithRange(BrillianceSlider, -100, 100);
            WithRange(SharpenSlider, 0, 100);
            WithRange(ClaritySlider, -100, 100);
            WithRange(ParticlesSlider, 0, 100);
            WithRange(FadeSlider, 0, 100);
            WithRange(VignetteSlider, -100, 100);
            // Hue spans ±180; saturation and brightness span ±100.
            WithRange(HslHueSlider, -180, 180);
            WithRange(HslSatSlider, -100, 100);
            WithRange(HslBrightSlider, -100, 100);
            // The four wheel luma sliders are ranged inside AddColorWheel and the mixer sliders
            // inside AddMixerStrip, not here.
            WithRange(WheelIntensitySlider, 0, 100);

            WithRange(SliderTransitionDuration, 0, 5);
            // Caption size raises its handler twice: 0 → 8 by coercion, then 8 → 24. Background
            // opacity keeps 0 through its range and raises once when set to 50.
            WithRange(CaptionSizeSlider, 8, 200).Value = 24;
            WithRange(CaptionBgOpacitySlider, 0, 100).Value = 50;
        }

        // Layout building blocks
        private static T AddTo<T>(Panel parent, T element) where T : UIElement
        {
            // Returns the element it was given as the caller's own type, so one expression creates
            // a control, inserts it and assigns its field.
            parent.Children.Add(element);
            return element;
        }

        /// <summary>
        /// A horizontal StackPanel; most captioned rows in the panel are built on one.
        /// </summary>
        private static StackPanel AddRow(Panel parent)
        {
            return AddTo(parent, new StackPanel { Orientation = Orientation.Horizontal });
        }

        /// <summary>
        /// Adds an empty TextBlock. Most callers keep it and write a value into it later.
        /// </summary>
        private static TextBlock AddText(Panel parent)
        {
            return AddTo(parent, new TextBlock());
        }

        /// <summary>
        /// A caption at the head of a row whose controls would otherwise carry no name.
        /// </summary>
        private static TextBlock AddCaption(Panel parent, string caption)
        {
            var text = AddText(parent);
            text.Text = caption;
            return text;
        }

        /// <summary>
        /// The text a button, tab, toggle or check box shows. Keyframe buttons keep their diamond,
        /// which is how the keyframe refresh finds them.
        /// </summary>
        private static T WithContent<T>(T control, string content) where T : ContentControl
        {
            control.Content = content;
            return control;
        }

        /// <summary>
        /// Wires Click before returning. The caption is left to WithContent or the caller.
        /// </summary>
        private static Button AddButton(Panel parent, RoutedEventHandler click)
        {
            var button = AddTo(parent, new Button());
            button.Click += click;
            return button;
        }

        /// <summary>
        /// An instance method because it wires an instance handler. The static helpers receive
        /// their handler as an argument instead. The Tag names the keyframed property, and the
        /// diamond is what CacheKeyframeButtons looks for.
        /// </summary>
        private Button AddKeyframeButton(Panel parent, string property)
        {
            var button = WithTag(AddButton(parent, KeyframeButton_Click), property);
            button.Content = "◇";
            return button;
        }

        /// <summary>
        /// Adds ◁, ◇ and ▷ in that order, all tagged with the same property, so the previous,
        /// keyframe and next handlers read one name. For "Volume" all three Tags are "Volume".
        /// </summary>
        private void AddKeyframeNavigation(Panel parent, string property)
        {
            WithTag(WithContent(AddButton(parent, PrevKeyframeButton_Click), "◁"), property);
            AddKeyframeButton(parent, property);
            WithTag(WithContent(AddButton(parent, NextKeyframeButton_Click), "▷"), property);
        }

        /// <summary>
        /// A decrease and an increase button. The spin handlers read "Name|step" from the Tag.
        /// </summary>
        private static void AddSpinButtons(Panel parent, RoutedEventHandler spin, string name)
        {
            WithContent(AddRepeatButton(parent, spin), "-").Tag = name + "|-1";
            WithContent(AddRepeatButton(parent, spin), "+").Tag = name + "|1";
        }

        /// <summary>
        /// A RepeatButton raises Click repeatedly while it is held down, so holding a spin button
        /// keeps stepping the value.
        /// </summary>
        private static RepeatButton AddRepeatButton(Panel parent, RoutedEventHandler click)
        {
            var button = AddTo(parent, new RepeatButton());
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Wired through Click, so setting IsChecked from code does not reach the handler.
        /// </summary>
        private static ToggleButton AddToggle(Panel parent, RoutedEventHandler click)
        {
            var toggle = AddTo(parent, new ToggleButton());
            toggle.Click += click;
            return toggle;
        }

        /// <summary>
        /// Checked fires when IsChecked becomes true, whether from a click or from code, and never
        /// on unchecking. Radios without a GroupName are grouped by their parent panel.
        /// </summary>
        private static RadioButton AddRadio(Panel parent, RoutedEventHandler isChecked)
        {
            var radio = AddTo(parent, new RadioButton());
            radio.Checked += isChecked;
            return radio;
        }

        /// <summary>
        /// The category and sub-tab handlers read which choice was made from the radio's Tag.
        /// </summary>
        private static RadioButton AddTagRadio(Panel parent, RoutedEventHandler isChecked, string tag)
        {
            return WithTag(WithContent(AddRadio(parent, isChecked), tag), tag);
        }

        /// <summary>
        /// Generic, like WithContent, so the caller keeps the concrete control type.
        /// </summary>
        private static T WithTag<T>(T element, string tag) where T : FrameworkElement
        {
            element.Tag = tag;
            return element;
        }

        /// <summary>
        /// Click-only. Setting IsChecked from code runs no handler, and clicking a radio that is
        /// already checked still raises Click.
        /// </summary>
        private static RadioButton AddClickRadio(Panel parent, RoutedEventHandler click)
        {
            var radio = AddTo(parent, new RadioButton());
            radio.Click += click;
            return radio;
        }

        /// <summary>
        /// Wires both events. A click on an unchecked radio raises Checked and then Click, a click
        /// on the checked one raises only Click, and a change from code raises only Checked.
        /// </summary>
        private static RadioButton AddChoice(Panel parent, RoutedEventHandler isChecked, RoutedEventHandler click)
        {
            var radio = AddRadio(parent, isChecked);
            radio.Click += click;
            return radio;
        }

        /// <summary>
        /// Click-only, so setting IsChecked from code raises nothing.
        /// </summary>
        private static CheckBox AddCheck(Panel parent, RoutedEventHandler click)
        {
            var check = AddTo(parent, new CheckBox());
            check.Click += click;
            return check;
        }

        /// <summary>
        /// The handler is attached while the combo has no items and no selection; the caller fills
        /// the list afterwards.
        /// </summary>
        private static ComboBox AddCombo(Panel parent, SelectionChangedEventHandler selectionChanged)
        {
            var combo = AddTo(parent, new ComboBox());
            combo.SelectionChanged += selectionChanged;
            return combo;
        }

        /// <summary>
        /// The colour handlers read the selected item as a KeyValuePair of name and brush, and
        /// LoadClipProperties selects the pair from AvailableColors, so the items are its entries.
        /// </summary>
        private static ComboBox AddColorCombo(Panel parent, SelectionChangedEventHandler selectionChanged)
        {
            var combo = AddCombo(parent, selectionChanged);
            // All colour combos share the one AvailableColors collection as their ItemsSource.
            // Since this method is static, AvailableColors is read as a static member.
            combo.ItemsSource = AvailableColors;
            combo.DisplayMemberPath = "Key";
            return combo;
        }

        /// <summary>
        /// The handlers read the selected ComboBoxItem's Content, so the items carry their text there.
        /// </summary>
        private static ComboBox AddComboItems(Panel parent, SelectionChangedEventHandler selectionChanged, params string[] items)
        {
            var combo = AddTo(parent, new ComboBox());
            foreach (var item in items) combo.Items.Add(new ComboBoxItem { Content = item });
            // Index 0 is selected before the handler is attached. The first item is therefore the
            // starting choice and building the list runs no handler.
            combo.SelectedIndex = 0;
            // A null handler, as passed for the caption animation combo, attaches nothing.
            if (selectionChanged != null) combo.SelectionChanged += selectionChanged;
            return combo;
        }

        /// <summary>
        /// Each card shows its item's Name, and its item is its DataContext, which is what the card
        /// handlers read from the sender. A ContentControl card raises both mouse events.
        /// </summary>
        private static ItemsControl AddCardsHost(Panel parent, MouseButtonEventHandler mouseDown, MouseButtonEventHandler doubleClick = null)
        {
            var card = new FrameworkElementFactory(typeof(ContentControl));
            card.SetBinding(ContentControl.ContentProperty, new Binding("Name"));
            card.AddHandler(UIElement.MouseLeftButtonDownEvent, mouseDown);
            // Control.MouseDoubleClickEvent applies because ContentControl derives from Control.
            // Each press of a double click also raises MouseLeftButtonDown, so the single-click
            // handler runs as well.
            if (doubleClick != null) card.AddHandler(Control.MouseDoubleClickEvent, doubleClick);
            return AddTo(parent, new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = card } });
        }

        /// <summary>
        /// TextChanged fires on every change, including text set from code.
        /// </summary>
        private static TextBox AddTextBox(Panel parent, TextChangedEventHandler textChanged)
        {
            var box = AddTo(parent, new TextBox());
            box.TextChanged += textChanged;
            return box;
        }

        /// <summary>
        /// A new Slider keeps the WPF default range 0..10 and Value 0, with its handler already
        /// attached, until WithRange changes the range.
        /// </summary>
        private static Slider AddSlider(Panel parent, RoutedPropertyChangedEventHandler<double> valueChanged)
        {
            var slider = AddTo(parent, new Slider());
            slider.ValueChanged += valueChanged;
            return slider;
        }

        /// <summary>
        /// Maximum goes first: WPF coerces Maximum up to Minimum, never Minimum down, so this order
        /// reaches any range from the default 0..10. A Value outside the new range is coerced into
        /// it, which raises ValueChanged once.
        /// </summary>
        private static Slider WithRange(Slider slider, double minimum, double maximum)
        {
            slider.Maximum = maximum;
            slider.Minimum = minimum;
            return slider;
        }

        /// <summary>
        /// Adds a caption, a value text and - and + buttons on SpinButton_Click. "PosX" gives the
        /// Tags "PosX|-1" and "PosX|1". Only the text is returned.
        /// </summary>
        private TextBlock AddSpinText(Panel parent, string name)
        {
            AddCaption(parent, name);
            var text = AddText(parent);
            AddSpinButtons(parent, SpinButton_Click, name);
            return text;
        }

        /// <summary>
        /// Row order is slider, value text, two spin buttons, then a keyframe button. Only the
        /// slider and the text are handed back. The spin buttons carry the spin name, the keyframe
        /// button the keyframed property.
        /// </summary>
        private void AddSpinSliderRow(Panel parent, RoutedPropertyChangedEventHandler<double> valueChanged, RoutedEventHandler spin, string name, string keyframe, out Slider slider, out TextBlock text)
        {
            var row = AddRow(parent);
            AddCaption(row, name);
            slider = AddSlider(row, valueChanged);
            text = AddText(row);
            AddSpinButtons(row, spin, name);
            AddKeyframeButton(row, keyframe);
        }

        /// <summary>
        /// Adds caption, slider and value text with no spin or keyframe buttons. The slider keeps
        /// 0..10 unless it is ranged later.
        /// </summary>
        private static void AddValueRow(Panel parent, string caption, RoutedPropertyChangedEventHandler<double> valueChanged, out Slider slider, out TextBlock text)
        {
            var row = AddRow(parent);
            AddCaption(row, caption);
            slider = AddSlider(row, valueChanged);
            text = AddText(row);
        }

        /// <summary>
        /// An effect block: its enable check box, then the rows the caller adds.
        /// </summary>
        private StackPanel AddEffectBox(Panel parent, out CheckBox enable)
        {
            var box = AddTo(parent, new StackPanel());
            enable = WithContent(AddCheck(box, AudioEffectParam_Changed), "Enable");
            return box;
        }

        /// <summary>
        /// One mixer channel. The track id goes into the Tag of its solo, mute, FX, volume and balance
        /// controls, which is how the shared mixer handlers tell the channels apart. The master
        /// strip has no solo button.
        /// </summary>
        private void AddMixerStrip(Panel parent, string trackId, out Button solo, out Button mute, out ProgressBar meter, out Slider volume, out TextBlock volumeText, out Slider balance, out TextBlock balanceText)
        {
            var strip = AddRow(parent);
            AddCaption(strip, trackId);
            // Master gets null and no solo button is added, so its strip is caption, M, FX, meter
            // and the two sliders.
            solo = trackId == "Master" ? null : WithContent(AddButton(strip, TrackSolo_Click), "S");
            mute = WithContent(AddButton(strip, TrackMute_Click), "M");
            var fx = WithContent(AddButton(strip, BtnOpenTrackFx_Click), "FX");
            meter = AddTo(strip, new ProgressBar());
            // Volume spans -60..12 and balance ±100. The default 0 lies inside both, so ranging
            // raises no ValueChanged.
            volume = WithRange(AddSlider(strip, TrackVol_ValueChanged), -60, 12);
            volumeText = AddText(strip);
            balance = WithRange(AddSlider(strip, TrackBal_ValueChanged), -100, 100);
            balanceText = AddText(strip);
            // The FX button is tagged too, though it is not handed back. The null check skips
            // Master's missing solo. For "A2", all five Tags are "A2".
            foreach (var control in new FrameworkElement[] { solo, mute, fx, volume, balance })
            {
                if (control != null) control.Tag = trackId;
            }
        }

        /// <summary>
        /// Caption and keyframe name are the same string. The slider uses AudioSlider_ValueChanged
        /// and is followed by ◁ ◇ ▷ for that name.
        /// </summary>
        private void AddAudioSliderRow(Panel parent, string keyframe, out Slider slider, out TextBlock text)
        {
            var row = AddRow(parent);
            AddCaption(row, keyframe);
            slider = AddSlider(row, AudioSlider_ValueChanged);
            text = AddText(row);
            AddKeyframeNavigation(row, keyframe);
        }

        /// <summary>
        /// keyframe.Substring(4) throws ArgumentOutOfRangeException for a name shorter than four
        /// characters; all six callers pass a "Text" name such as "TextGlow", giving "Glow". The
        /// expand toggle gets no handler here. The returned stack follows the header.
        /// </summary>
        private StackPanel AddOptionSection(Panel parent, RoutedEventHandler toggled, RoutedEventHandler reset, string keyframe, out CheckBox check, out ToggleButton expand)
        {
            var header = AddRow(parent);
            // The keyframe names are "Text" plus the section's name, which captions the check box.
            check = WithContent(AddCheck(header, toggled), keyframe.Substring(4));
            expand = WithContent(AddTo(header, new ToggleButton()), "▾");
            WithContent(AddButton(header, reset), "Reset");
            AddKeyframeButton(header, keyframe);
            return AddTo(parent, new StackPanel());
        }

        /// <summary>
        /// Children draw in insertion order, so the path is added first and the two end nodes draw
        /// over it. Mouse-up on every curve canvas goes to the shared Curve_MouseUp.
        /// </summary>
        private Canvas AddCurveCanvas(Panel parent, MouseButtonEventHandler mouseDown, MouseEventHandler mouseMove, out System.Windows.Shapes.Path path, out Ellipse nodeStart, out Ellipse nodeEnd)
        {
            var canvas = AddTo(parent, new Canvas());
            canvas.MouseLeftButtonDown += mouseDown;
            canvas.MouseMove += mouseMove;
            canvas.MouseLeftButtonUp += Curve_MouseUp;
            path = AddTo(canvas, new System.Windows.Shapes.Path());
            nodeStart = AddTo(canvas, new Ellipse());
            nodeEnd = AddTo(canvas, new Ellipse());
            return canvas;
        }

        /// <summary>
        /// Stacks a reset button, then a row of luma-left, wheel canvas and luma-right, then a luma
        /// slider, then the R, G and B texts. The thumb is added after the wheel image so it draws
        /// over it. All four wheels share the same reset, luma, mouse and slider handlers, and the
        /// reset and luma buttons are kept nowhere. The tag (Shadows, Mid, Tint or Offset) on the
        /// reset button, canvas and slider ties an event to its wheel.
        /// </summary>
        private Canvas AddColorWheel(Panel parent, string tag, out Ellipse image, out Ellipse thumb, out Slider lumaSlider, out TextBlock redText, out TextBlock greenText, out TextBlock blueText)
        {
            var wheel = AddTo(parent, new StackPanel());
            // The reset button carries the wheel's tag, and its caption reads, for example, "Reset
            // Mid".
            WithContent(AddButton(wheel, WheelReset_Click), "Reset " + tag).Tag = tag;

            var wheelRow = AddRow(wheel);
            // The luma - and + are RepeatButtons with no Tag, so holding one repeats
            // WheelLumaLeft_Click or WheelLumaRight_Click.
            WithContent(AddRepeatButton(wheelRow, WheelLumaLeft_Click), "-");
            // The wheel handlers work in an 86 px square: centre (43,43), radius 38, 8 px thumb.
            var canvas = AddTo(wheelRow, new Canvas { Width = 86, Height = 86, Tag = tag });
            canvas.MouseLeftButtonDown += Wheel_MouseDown;
            canvas.MouseMove += Wheel_MouseMove;
            canvas.MouseLeftButtonUp += Wheel_MouseUp;
            // The 76 px image placed at (5,5) is centred in the 86 px canvas: 5 + 76 / 2 = 43 on
            // each axis.
            image = AddTo(canvas, new Ellipse { Width = 76, Height = 76 });
            Canvas.SetLeft(image, 5);
            Canvas.SetTop(image, 5);
            // The thumb gets no Canvas.Left or Top here, so it draws at (0,0) until moved. With
            // hit testing off, clicks on it reach the canvas handlers.
            thumb = AddTo(canvas, new Ellipse { Width = 8, Height = 8, Fill = System.Windows.Media.Brushes.White, Stroke = System.Windows.Media.Brushes.Black, IsHitTestVisible = false });
            WithContent(AddRepeatButton(wheelRow, WheelLumaRight_Click), "+");

            // Ranged -100..100 with the default 0 inside, so no ValueChanged fires while the wheel
            // is built.
            lumaSlider = WithRange(AddSlider(wheel, WheelLuma_ValueChanged), -100, 100);
            lumaSlider.Tag = tag;

            var valuesRow = AddRow(wheel);
            redText = AddText(valuesRow);
            greenText = AddText(valuesRow);
            blueText = AddText(valuesRow);
            return canvas;
        }
    }
}
