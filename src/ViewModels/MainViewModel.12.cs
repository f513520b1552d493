using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The CommunityToolkit generator turns each field into a public property without the
        /// underscore, such as FootballColorA, which raises PropertyChanged. The class must stay
        /// partial for that generated code to compile.
        /// </summary>
        [ObservableProperty]
        private string _footballColorA = "#00A3E0";
        [ObservableProperty]
        private string _footballColorB = "#E53935";
        [ObservableProperty]
        private string _cricketAccentColor = "#D4A843";
        [ObservableProperty]
        private string _newsHeaderColor = "#00A3E0";
        [ObservableProperty]
        private string _gamingAccentColor = "#E85D26";
        [ObservableProperty]
        private string _gamingBgColor = "#1A0E08";
        [ObservableProperty]
        private string _talkShowAccentColor = "#6CC04A";
        [ObservableProperty]
        private string _talkShowBgColor = "#111A0D";
        [ObservableProperty]
        private string _marketPriceColor = "#1FC700";
        [ObservableProperty]
        private string _cricketBgColor = "#0B1E3F";
        [ObservableProperty]
        private string _footballBgColor = "#0A1128";
        [ObservableProperty]
        private string _newsSubColor = "#75818F";
        [ObservableProperty]
        private string _marketBgColor = "#060E28";

        /// <summary>
        /// These use a 0–100 scale, so 21.0 means 21 percent, not 0.21.
        /// </summary>
        [ObservableProperty]
        private double _templateWidthPercent = 21.0;
        [ObservableProperty]
        private double _templateHeightPercent = 19.0;
        [ObservableProperty]
        private string _templateWidthMode = "Tall";

        [ObservableProperty]
        private string _templateTextColor = "#FFC107";
        [ObservableProperty]
        private string _templateAccentColor = "#E53935";
        [ObservableProperty]
        private string _newsHeadlineTextColor = "#FCFCFC";
        [ObservableProperty]
        private string _footballTeamTextColor = "#FCFCFC";
        [ObservableProperty]
        private string _cricketTextColor = "#FCFCFC";
        [ObservableProperty]
        private string _gamingTextColor = "#FCFCFC";
        [ObservableProperty]
        private string _talkShowTextColor = "#FCFCFC";
        [ObservableProperty]
        private string _marketTextColor = "#FCFCFC";

        /// <summary>
        /// Eight hex digits put alpha first, so 80 gives 128/255, about 50% opaque white. The
        /// six-digit colours elsewhere are fully opaque.
        /// </summary>
        [ObservableProperty]
        private string _templateBorderColor = "#80FFFFFF";
        [ObservableProperty]
        private double _templateBorderThickness = 1.0;
        [ObservableProperty]
        private double _templateCornerRadius = 12.0;

        [ObservableProperty]
        private string _templateFontFamily = "Microsoft JhengHei UI";
        [ObservableProperty]
        private double _templateFontSize = 18.0;
        [ObservableProperty]
        private double _templateWidth = 480.0;
        [ObservableProperty]
        private double _templateHeight = 120.0;
        /// <summary>
        /// Both start at 0, so any ratio taken against them needs a zero check.
        /// </summary>
        [ObservableProperty]
        private double _recordingAreaWidth = 0;
        [ObservableProperty]
        private double _recordingAreaHeight = 0;
        [ObservableProperty]
        private string _templateTextAlignment = "Left";
    }
}
