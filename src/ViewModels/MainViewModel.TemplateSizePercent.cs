/*
 * Declares two template size fields that the toolkit's source generator turns into
 * change-notifying properties.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {

        /// <summary>
        /// Generates TemplateWidthPercent, which raises PropertyChanged only when assigned a
        /// different value.
        /// </summary>
        [ObservableProperty]
        private double _templateWidthPercent = 21.0;
        [ObservableProperty]
        private double _templateHeightPercent = 19.0;
    }
}
