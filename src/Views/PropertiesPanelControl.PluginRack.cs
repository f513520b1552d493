/*
 * Keeps a rack of audio plug-in insert slots for each mixer channel in the properties panel, plus
 * a list of installed plug-ins stored in InstalledAudioPlugins.txt in the application's base
 * directory. Choosing a channel in CmbPluginTargetChannel redraws the rack through
 * RenderPluginSlotsRack, which takes that channel's slot objects from GetOrCreateTrackSlots and
 * builds one row of controls per slot. The row handlers change the slot objects in place and then
 * call ApplyRackSoundChanges, which updates live playback and schedules a new render of the loaded
 * clip. InspectPluginSlot stores the slot in _activeEditingSlot and builds one slider per
 * parameter; the bypass checkbox and the reset button then act on that field. Browsing for a
 * plug-in loads its DLL, reads its parameter names through the VST 2 dispatcher, adds it to the
 * installed list and saves the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Builds a new slot that is disabled and has DryWet at 100. The switch uses exact,
        /// case-sensitive matching against the nine native effect labels and fills in their preset
        /// values. Any other name, such as "(None)" or an installed plug-in's filename, leaves
        /// Parameters without entries.
        /// </summary>
        private AudioPluginSlotItem CreateDefaultSlot(int slotNum, string name, string type)
        {
            var slot = new AudioPluginSlotItem
            {
                SlotNumber = slotNum,
                PluginName = name,
                PluginType = type,
                IsEnabled = false,
                DryWet = 100.0
            };

            // The case labels must match the strings that RenderPluginSlotsRack adds to the picker
            // character for character. If a label differs, picking that effect gives the slot no
            // parameters.
            switch (name)
            {
                case "Fruity Parametric EQ":
                    // Each key ends with its unit in parentheses. InspectPluginSlot picks slider
                    // ranges from substrings of the key, so "Low Gain (dB)" gets -15..15.
                    slot.Parameters["Low Gain (dB)"] = 0.0;
                    slot.Parameters["Mid Gain (dB)"] = 0.0;
                    slot.Parameters["High Gain (dB)"] = 0.0;
                    // "Low Cut Freq (Hz)" matches none of the earlier range tests, so it reaches
                    // the Freq range. The default of 80 sits inside 20..12000.
                    slot.Parameters["Low Cut Freq (Hz)"] = 80.0;
                    break;
                case "Fruity Reverb 2":
                    slot.Parameters["Room Size (%)"] = 50.0;
                    slot.Parameters["Decay (sec)"] = 1.5;
                    slot.Parameters["Dry/Wet Mix (%)"] = 30.0;
                    slot.Parameters["Damping (%)"] = 40.0;
                    break;
                case "Fruity Delay & Echo":
                    slot.Parameters["Delay Time (ms)"] = 250.0;
                    slot.Parameters["Feedback (%)"] = 40.0;
                    slot.Parameters["Stereo Spread (%)"] = 50.0;
                    break;
                case "Fruity Compressor":
                    // "Threshold (dB)" gets the -60..0 range, so -20 sits inside it. "Ratio (1:N)"
                    // below falls into the 1..20 range.
                    slot.Parameters["Threshold (dB)"] = -20.0;
                    slot.Parameters["Ratio (1:N)"] = 4.0;
                    slot.Parameters["Attack (ms)"] = 15.0;
                    slot.Parameters["Makeup Gain (dB)"] = 3.0;
                    break;
                case "Soundgoodizer (Punch & Saturation)":
                    slot.Parameters["Saturation Punch (%)"] = 50.0;
                    slot.Parameters["Warmth Level (%)"] = 65.0;
                    // "(%)" keeps this name out of the -60..0 Ceiling range, so 95 stays visible
                    // on a 0..100 slider.
                    slot.Parameters["Ceiling Output (%)"] = 95.0;
                    break;
                case "Fruity Limiter / Maximizer":
                    slot.Parameters["Ceiling (dB)"] = -0.5;
                    slot.Parameters["Gain Boost (dB)"] = 2.0;
                    slot.Parameters["Saturation (dB)"] = 0.0;
                    break;
                case "Vocal Pitch Shifter & Auto-Tune":
                    // "Pitch Shift (Semitones)" gets -12..12. "Fine Tune (Cents)" and "Vocal
                    // Formant (%)" match nothing and keep 0..100.
                    slot.Parameters["Pitch Shift (Semitones)"] = 0.0;
                    slot.Parameters["Fine Tune (Cents)"] = 0.0;
                    slot.Parameters["Vocal Formant (%)"] = 50.0;
                    break;
                case "Stereo Enhancer / Imager":
                    slot.Parameters["Stereo Width (%)"] = 120.0;
                    slot.Parameters["Phase Offset (ms)"] = 10.0;
                    break;
                case "Noise Gate & De-Esser":
                    slot.Parameters["Gate Threshold (dB)"] = -45.0;
                    // "De-Ess Freq (Hz)" gets 20..12000 and "Gate Threshold (dB)" gets -60..0.
                    // "Reduction (dB)" matches nothing, so 12 sits on a 0..100 slider.
                    slot.Parameters["De-Ess Freq (Hz)"] = 5500.0;
                    slot.Parameters["Reduction (dB)"] = 12.0;
                    break;
            }

            return slot;
        }

        /// <summary>
        /// Overwrites the file with one line per installed plug-in in the form
        /// Filename|FullPath|PluginType|names. LoadInstalledAudioPlugins splits on the same '|' and
        /// ',' separators in this field order.
        /// </summary>
        private void SaveInstalledAudioPlugins()
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstalledAudioPlugins.txt");
                // Example: a plug-in "Verb" with type VST2 and parameters Size and Mix becomes
                // "Verb|<its path>|VST2|Size,Mix". The query is lazy, so WriteAllLines enumerates
                // it.
                var lines = _installedAudioPlugins.Select(p => $"{p.Filename}|{p.FullPath}|{p.PluginType}|{string.Join(",", p.ParameterNames)}");
                // A write failure is reported in the status bar; the in-memory list stays as it is.
                File.WriteAllLines(logPath, lines);
            }
            catch (Exception ex)
            {
                SetStatusMessage($"Could not save installed plugin list: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds _installedAudioPlugins from the file if the file exists; a missing file leaves
        /// the list as it is. Any read or parse exception is swallowed, which keeps the entries
        /// added before the failure. If the list is still empty afterwards, five built-in DSP
        /// entries are seeded and written back, so the next start reads them from the file.
        /// </summary>
        private void LoadInstalledAudioPlugins()
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstalledAudioPlugins.txt");
                if (File.Exists(logPath))
                {
                    // The list is cleared only once the file is known to exist. Reloading
                    // therefore replaces entries instead of appending duplicates.
                    _installedAudioPlugins.Clear();
                    var lines = File.ReadAllLines(logPath);
                    foreach (var line in lines)
                    {
                        var parts = line.Split('|');
                        // Blank lines and lines whose first field is empty or whitespace are
                        // skipped.
                        if (parts.Length < 1 || string.IsNullOrWhiteSpace(parts[0])) continue;

                        // Missing fields take defaults. A line with only "Verb" gets FullPath ""
                        // and PluginType "VST2".
                        var p = new DynamicPluginInfo
                        {
                            Filename = parts[0],
                            FullPath = parts.Length > 1 ? parts[1] : "",
                            PluginType = parts.Length > 2 ? parts[2] : "VST2"
                        };

                        // With four or more fields, the names come from the fourth field. With
                        // fewer, the second field is used as the name list when it contains no
                        // backslash. Trace: "EQ|Gain,Q" gives FullPath "Gain,Q", type VST2 and
                        // names [Gain, Q]; "EQ|C:\x.dll" gives no names.
                        string paramsPart = parts.Length > 3 ? parts[3] : (parts.Length > 1 && !parts[1].Contains("\\") ? parts[1] : "");
                        if (!string.IsNullOrWhiteSpace(paramsPart))
                        {
                            // Empty entries are dropped, so "A,,B" yields [A, B]. When paramsPart
                            // is blank, ParameterNames keeps whatever value DynamicPluginInfo
                            // starts with.
                            p.ParameterNames = paramsPart.Split(',').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                        }
                        _installedAudioPlugins.Add(p);
                    }
                }
            }
            catch { }

            // This also runs when the file exists but every line was skipped or the read failed
            // before any entry was added.
            if (_installedAudioPlugins.Count == 0)
            {
                _installedAudioPlugins.Add(new DynamicPluginInfo
                {
                    Filename = "Studio Parametric EQ",
                    FullPath = "Builtin::ParametricEQ",
                    PluginType = "Built-in DSP",
                    ParameterNames = new List<string> { "Low Shelf Gain", "Mid Frequency", "Mid Q-Factor", "High Shelf Gain", "Master Trim" }
                });
                _installedAudioPlugins.Add(new DynamicPluginInfo
                {
                    Filename = "Pro Dynamics Compressor",
                    FullPath = "Builtin::Compressor",
                    PluginType = "Built-in DSP",
                    ParameterNames = new List<string> { "Threshold", "Ratio", "Attack Time", "Release Time", "Makeup Gain" }
                });
                _installedAudioPlugins.Add(new DynamicPluginInfo
                {
                    Filename = "Lush Studio Reverb",
                    FullPath = "Builtin::Reverb",
                    PluginType = "Built-in DSP",
                    ParameterNames = new List<string> { "Room Size", "Pre-Delay", "Damping", "Decay Time", "Wet/Dry Mix" }
                });
                _installedAudioPlugins.Add(new DynamicPluginInfo
                {
                    Filename = "Broadcast Limiter & Gate",
                    FullPath = "Builtin::LimiterGate",
                    PluginType = "Built-in DSP",
                    ParameterNames = new List<string> { "Noise Threshold", "Gate Release", "Ceiling", "De-Ess Amount" }
                });
                _installedAudioPlugins.Add(new DynamicPluginInfo
                {
                    Filename = "Harmonic Pitch & Chorus",
                    FullPath = "Builtin::PitchChorus",
                    PluginType = "Built-in DSP",
                    ParameterNames = new List<string> { "Semitone Shift", "Fine Detune", "Chorus Rate", "Chorus Depth", "Mix" }
                });
                // Writing the seeded entries creates the file, so these defaults persist from then
                // on.
                SaveInstalledAudioPlugins();
            }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose text contains the channel, ignoring case. An empty
        /// string is contained in every text, so it selects the first item. If nothing matches, the
        /// selection stays unchanged.
        /// </summary>
        public void SelectPluginTargetChannel(string channel)
        {
            if (CmbPluginTargetChannel == null) return;
            string lower = channel.ToLowerInvariant();
            for (int i = 0; i < CmbPluginTargetChannel.Items.Count; i++)
            {
                // Items that are not ComboBoxItem are skipped, so they can never be selected here.
                if (CmbPluginTargetChannel.Items[i] is ComboBoxItem cbi)
                {
                    string text = cbi.Content?.ToString()?.ToLowerInvariant() ?? "";
                    if (text.Contains(lower))
                    {
                        // A real index change also raises CmbPluginTargetChannel_SelectionChanged,
                        // which renders the rack. In that case the rack is drawn twice.
                        CmbPluginTargetChannel.SelectedIndex = i;
                        break;
                    }
                }
            }
            // This explicit redraw covers the cases where no item matched or the index did not
            // change.
            RenderPluginSlotsRack();
        }

        private void CmbPluginTargetChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also raised when code assigns SelectedIndex, as SelectPluginTargetChannel does.
            RenderPluginSlotsRack();
        }

        private string GetCurrentPluginTargetName()
        {
            // Falls back to the master bus label when the combo is missing, has no selection, or
            // holds a non-ComboBoxItem. The display text is the key passed to
            // GetOrCreateTrackSlots.
            string target = (CmbPluginTargetChannel?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Master Bus (Main Mix Out)";
            return target;
        }

        /// <summary>
        /// Draws the interactive audio plugin insert slots of the selected target channel.
        /// </summary>
        public void RenderPluginSlotsRack()
        {
            if (SlotsRackContainer == null) return;
            // Every row is rebuilt from scratch. Handlers on the discarded rows still hold their
            // slot objects but are no longer reachable from the UI.
            SlotsRackContainer.Children.Clear();

            string target = GetCurrentPluginTargetName();
            // The rows edit these slot objects directly, so there is no separate commit step.
            var slots = GetOrCreateTrackSlots(target);

            foreach (var slot in slots)
            {
                var border = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(6, 4, 6, 4)
                };
                // Resource references, rather than fixed brushes, let a theme change restyle
                // existing rows.
                border.SetResourceReference(Border.BackgroundProperty, "PPro_SurfaceRaisedBrush");
                border.SetResourceReference(Border.BorderBrushProperty, "PPro_BorderBrush");

                var grid = new Grid();
                // The six widths match the six children added below, in columns 0 to 5.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) }); // Slot Number
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); // Enable / Power
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Plugin Browser Picker
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // Dry/Wet Blend
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); // Inspector edit button
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) }); // Delete/Clear button

                // 1. Slot Number Label
                var tbNum = new TextBlock
                {
                    Text = $"SLOT {slot.SlotNumber}",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                tbNum.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryAccentBrush");
                Grid.SetColumn(tbNum, 0);
                grid.Children.Add(tbNum);

                // 2. Enable/Bypass Checkbox
                var chkEnable = new CheckBox
                {
                    IsChecked = slot.IsEnabled,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    ToolTip = "Enable / Bypass Plugin",
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // The handlers are attached after IsChecked is set in the initializer, so building
                // the row does not fire them.
                chkEnable.Checked += (s, e) =>
                {
                    slot.IsEnabled = true;
                    ApplyRackSoundChanges();
                };
                chkEnable.Unchecked += (s, e) =>
                {
                    slot.IsEnabled = false;
                    ApplyRackSoundChanges();
                };
                Grid.SetColumn(chkEnable, 1);
                grid.Children.Add(chkEnable);

                // 3. Plugin Browser Picker List (Native + Dynamically installed VST plugins!)
                var cmbPlugin = new ComboBox
                {
                    Height = 22,
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center
                };
                cmbPlugin.SetResourceReference(Control.BackgroundProperty, "PPro_SurfaceRaisedBrush");
                cmbPlugin.SetResourceReference(Control.BorderBrushProperty, "PPro_BorderBrush");
                
                // An empty slot shows its picker in the muted brush; a loaded slot uses the accent
                // brush.
                if (slot.PluginName == "(None)")
                {
                    cmbPlugin.SetResourceReference(Control.ForegroundProperty, "PPro_TextMutedBrush");
                }
                else
                {
                    cmbPlugin.SetResourceReference(Control.ForegroundProperty, "PrimaryAccentBrush");
                }

                // Index 0 must stay "(None)". It is the fallback selection for separators and for
                // names not found in the list.
                cmbPlugin.Items.Add("(None)");
                // Separator entries start with "──", which the SelectionChanged handler tests to
                // reject them.
                cmbPlugin.Items.Add("── FL Native Effects ──");
                cmbPlugin.Items.Add("Fruity Parametric EQ");
                cmbPlugin.Items.Add("Fruity Reverb 2");
                cmbPlugin.Items.Add("Fruity Delay & Echo");
                cmbPlugin.Items.Add("Fruity Compressor");
                cmbPlugin.Items.Add("Soundgoodizer (Punch & Saturation)");
                cmbPlugin.Items.Add("Fruity Limiter / Maximizer");
                cmbPlugin.Items.Add("Vocal Pitch Shifter & Auto-Tune");
                cmbPlugin.Items.Add("Stereo Enhancer / Imager");
                cmbPlugin.Items.Add("Noise Gate & De-Esser");

                // Installed plug-ins are listed by Filename. The handler looks them up again by
                // that name.
                if (_installedAudioPlugins.Count > 0)
                {
                    cmbPlugin.Items.Add("── Installed VSTs ──");
                    foreach (var p in _installedAudioPlugins)
                    {
                        cmbPlugin.Items.Add(p.Filename);
                    }
                }
                // The browse entry is always the last item. The handler recognises it by its exact
                // text.
                cmbPlugin.Items.Add("+ Browse VST Plugin (.dll / .vst3)...");

                // Uses an exact, case-sensitive comparison. A slot whose name is no longer in the
                // list, such as a plug-in removed from the installed list, shows "(None)" without
                // being changed.
                int sIndex = 0;
                for (int i = 0; i < cmbPlugin.Items.Count; i++)
                {
                    if (cmbPlugin.Items[i]?.ToString() == slot.PluginName)
                    {
                        sIndex = i;
                        break;
                    }
                }
                // The index is set before the handler is attached, so showing the current plug-in
                // does not count as a new pick.
                cmbPlugin.SelectedIndex = sIndex;
                cmbPlugin.SelectionChanged += (s, e) =>
                {
                    string chosen = cmbPlugin.SelectedItem?.ToString() ?? "(None)";
                    if (chosen.StartsWith("──"))
                    {
                        // Setting index 0 raises SelectionChanged again with "(None)". Choosing a
                        // separator therefore clears the slot, hides the inspector and redraws the
                        // rack.
                        cmbPlugin.SelectedIndex = 0;
                        return;
                    }
                    if (chosen == "+ Browse VST Plugin (.dll / .vst3)...")
                    {
                        // PromptLoadVstForSlot redraws the rack on every path, which replaces the
                        // browse entry in the picker with the slot's own plug-in.
                        PromptLoadVstForSlot(slot);
                    }
                    else
                    {
                        if (chosen == "(None)")
                        {
                            slot.PluginName = "(None)";
                            slot.PluginType = "Native";
                            slot.Parameters.Clear();
                        }
                        else
                        {
                            // The installed list is checked first and ignores case. An installed
                            // plug-in whose filename equals a native label therefore wins over the
                            // native defaults.
                            var dynPlug = _installedAudioPlugins.FirstOrDefault(v => v.Filename.Equals(chosen, StringComparison.OrdinalIgnoreCase));
                            if (dynPlug != null)
                            {
                                slot.PluginName = dynPlug.Filename;
                                slot.PluginType = dynPlug.PluginType;
                                slot.FilePath = dynPlug.FullPath;

                                slot.Parameters.Clear();
                                foreach (var pName in dynPlug.ParameterNames)
                                {
                                    // Installed plug-ins have no stored values, so each parameter
                                    // starts at 50.
                                    slot.Parameters[pName] = 50.0;
                                }
                            }
                            else
                            {
                                // Only the name, type and a new Parameters dictionary are taken
                                // from the default slot. The slot keeps its own IsEnabled and
                                // DryWet.
                                var def = CreateDefaultSlot(slot.SlotNumber, chosen, "Native");
                                slot.PluginName = def.PluginName;
                                slot.PluginType = def.PluginType;
                                slot.Parameters = def.Parameters;
                            }
                        }

                        // InspectPluginSlot runs first so that _activeEditingSlot is this slot.
                        // The redraw below then reopens it in the inspector and recolours the new
                        // picker.
                        InspectPluginSlot(slot);
                        ApplyRackSoundChanges();
                        RenderPluginSlotsRack();
                    }
                };
                Grid.SetColumn(cmbPlugin, 2);
                grid.Children.Add(cmbPlugin);

                // 4. Dry/Wet Mix Slider
                var gridMix = new Grid
                {
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The handler is attached after Value is set, so the initial value is not pushed
                // back. The tooltip truncates the value, so 62.7 reads "62%".
                var slDryWet = new Slider
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = slot.DryWet,
                    Height = 18,
                    Style = (Style?)TryFindResource("PPro_SliderStyle"),
                    ToolTip = $"Dry/Wet Mix: {(int)slot.DryWet}%"
                };
                slDryWet.ValueChanged += (s, e) =>
                {
                    // Every drag tick writes DryWet and calls ApplyRackSoundChanges.
                    slot.DryWet = e.NewValue;
                    slDryWet.ToolTip = $"Dry/Wet Mix: {(int)e.NewValue}%";
                    ApplyRackSoundChanges();
                };
                gridMix.Children.Add(slDryWet);
                Grid.SetColumn(gridMix, 3);
                grid.Children.Add(gridMix);

                // 5. Parameter Inspector Button (⚙)
                var btnInspect = new Button
                {
                    Content = "⚙",
                    FontSize = 10,
                    Height = 18,
                    Width = 18,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Edit Parameters"
                };
                btnInspect.SetResourceReference(Control.ForegroundProperty, "PrimaryAccentBrush");
                btnInspect.Click += (s, e) => InspectPluginSlot(slot);
                Grid.SetColumn(btnInspect, 4);
                grid.Children.Add(btnInspect);

                // 6. Clear / Delete Slot Button (✖)
                var btnClear = new Button
                {
                    Content = "✖",
                    FontSize = 9,
                    Height = 18,
                    Width = 16,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Clear Slot"
                };
                btnClear.SetResourceReference(Control.ForegroundProperty, "DangerBrush");
                btnClear.Click += (s, e) =>
                {
                    // Only the name and parameters are reset. PluginType, IsEnabled and DryWet
                    // stay on the slot.
                    slot.PluginName = "(None)";
                    slot.Parameters.Clear();
                    // The inspector is hidden only if it is showing this slot. After the redraw,
                    // the active slot's "(None)" name makes the rack open the first populated slot
                    // instead.
                    if (_activeEditingSlot == slot && BoxPluginInspector != null)
                        BoxPluginInspector.Visibility = Visibility.Collapsed;
                    ApplyRackSoundChanges();
                    RenderPluginSlotsRack();
                };
                Grid.SetColumn(btnClear, 5);
                grid.Children.Add(btnClear);

                border.Child = grid;
                SlotsRackContainer.Children.Add(border);
            }

            // Automatically open and display the last active or first populated plugin in the Inspector
            if (_activeEditingSlot == null || _activeEditingSlot.PluginName == "(None)" || !slots.Contains(_activeEditingSlot))
            {
                // Picks the first populated slot in rack order. If there is none, the inspector is
                // collapsed.
                var firstActive = slots.FirstOrDefault(s => s.PluginName != "(None)");
                if (firstActive != null)
                {
                    InspectPluginSlot(firstActive);
                }
                else if (BoxPluginInspector != null)
                {
                    BoxPluginInspector.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Rebuilds the parameter rows of the still-valid active slot, because the redraw
                // replaced the rack's controls.
                InspectPluginSlot(_activeEditingSlot);
            }
        }

        /// <summary>
        /// Opens the interactive parameter inspector panel for the specified plugin slot!
        /// </summary>
        private void InspectPluginSlot(AudioPluginSlotItem slot)
        {
            // The active slot is assigned before the null checks. The bypass and reset handlers
            // therefore target this slot even when the inspector controls are missing.
            _activeEditingSlot = slot;

            if (BoxPluginInspector == null || DynamicPluginParametersHost == null) return;

            // An empty slot only hides the inspector, but it still becomes the active slot.
            if (slot.PluginName == "(None)")
            {
                BoxPluginInspector.Visibility = Visibility.Collapsed;
                return;
            }

            BoxPluginInspector.Visibility = Visibility.Visible;

            if (TxtActivePluginName != null) TxtActivePluginName.Text = slot.PluginName;
            if (TxtActivePluginType != null) TxtActivePluginType.Text = slot.PluginType.ToUpperInvariant();
            if (ChkActivePluginBypass != null) ChkActivePluginBypass.IsChecked = !slot.IsEnabled; // Bypass is inverted IsEnabled!

            // The rows are rebuilt each time, so a replaced Parameters dictionary (as after reset)
            // is shown in full.
            DynamicPluginParametersHost.Children.Clear();

            // Draw dynamic slider rows for this plugin
            foreach (var pair in slot.Parameters.ToList())
            {
                // Each row's handler captures this key and the slot, so dragging writes back to
                // the same entry.
                string paramName = pair.Key;
                double paramVal = pair.Value;

                var rowGrid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) }); // Label
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Slider
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) }); // Numeric readout

                var txtLabel = new TextBlock
                {
                    Text = paramName,
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center
                };
                txtLabel.SetResourceReference(TextBlock.ForegroundProperty, "PPro_TextPrimaryBrush");
                Grid.SetColumn(txtLabel, 0);
                rowGrid.Children.Add(txtLabel);

                // Ranges depend on parameter type!
                double minVal = 0;
                double maxVal = 100;
                // Ranges are chosen by case-sensitive substring and the first match wins:
                // percentage names skip the -60..0 range, so "Saturation Punch (%)" keeps 0..100,
                // "Low Cut Freq (Hz)" gets 20..12000, and a name matching nothing, such as "Phase
                // Offset (ms)", keeps 0..100.
                if (paramName.Contains("Gain") || paramName.Contains("Low Band") || paramName.Contains("Mid Band") || paramName.Contains("High Band"))
                {
                    // Examples: "Makeup Gain (dB)" at 3 and the built-in "Low Shelf Gain" both get
                    // -15..15.
                    minVal = -15;
                    maxVal = 15;
                }
                else if ((paramName.Contains("Threshold") || paramName.Contains("Ceiling") || paramName.Contains("Saturation")) && !paramName.Contains("(%)"))
                {
                    // Examples: "Gate Threshold (dB)" at -45 and "Ceiling (dB)" at -0.5 fall
                    // inside -60..0.
                    minVal = -60;
                    maxVal = 0;
                }
                else if (paramName.Contains("Ratio"))
                {
                    // "Ratio (1:N)" at 4 gets 1..20.
                    minVal = 1;
                    maxVal = 20;
                }
                else if (paramName.Contains("Pitch"))
                {
                    // "Pitch Shift (Semitones)" gets -12..12. The built-in "Semitone Shift" does
                    // not contain "Pitch" and keeps 0..100.
                    minVal = -12;
                    maxVal = 12;
                }
                else if (paramName.Contains("Freq"))
                {
                    // "De-Ess Freq (Hz)" at 5500 and the built-in "Mid Frequency" both get
                    // 20..12000.
                    minVal = 20;
                    maxVal = 12000;
                }
                else if (paramName.Contains("Delay"))
                {
                    // "Delay Time (ms)" at 250 and the built-in "Pre-Delay" both get 10..1000.
                    minVal = 10;
                    maxVal = 1000;
                }

                // Minimum and Maximum are assigned before Value so the value is coerced against
                // this row's range, not the control's default one; a value outside the range still
                // shows clamped, e.g. Stereo Width 120 sits at 100.
                var slParam = new Slider
                {
                    Minimum = minVal,
                    Maximum = maxVal,
                    Value = paramVal,
                    Style = (Style?)TryFindResource("PPro_SliderStyle"),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The readout shows the stored value with at most one decimal: 1.5 shows "1.5",
                // 5500 shows "5500" and 12.345 shows "12.3". The separator follows the current
                // culture.
                var txtVal = new TextBlock
                {
                    Text = $"{paramVal:0.#}",
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                txtVal.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryAccentBrush");

                // Each drag tick updates the stored value, the readout and the audio. The handler
                // is attached after construction, so building the row writes nothing back.
                slParam.ValueChanged += (s, e) =>
                {
                    slot.Parameters[paramName] = e.NewValue;
                    txtVal.Text = $"{e.NewValue:0.#}";
                    ApplyRackSoundChanges();
                };

                Grid.SetColumn(slParam, 1);
                Grid.SetColumn(txtVal, 2);
                rowGrid.Children.Add(slParam);
                rowGrid.Children.Add(txtVal);

                DynamicPluginParametersHost.Children.Add(rowGrid);
            }
        }

        /// <summary>
        /// Handles the inspector's bypass checkbox for the active slot and then redraws the rack,
        /// so the row's enable checkbox matches.
        /// </summary>
        private void ActivePluginBypass_Changed(object sender, RoutedEventArgs e)
        {
            if (_activeEditingSlot != null && ChkActivePluginBypass != null)
            {
                // The negation lifts over bool?, so checked gives false, unchecked gives true, and
                // an indeterminate (null) state gives true through the ?? fallback.
                _activeEditingSlot.IsEnabled = !ChkActivePluginBypass.IsChecked ?? true;
                ApplyRackSoundChanges();
                RenderPluginSlotsRack();
            }
        }

        private void BtnResetActivePlugin_Click(object sender, RoutedEventArgs e)
        {
            if (_activeEditingSlot != null)
            {
                // Native names take the defaults from CreateDefaultSlot; an installed plugin gets
                // each of its parameter names back at 50, as when it is picked.
                var def = CreateDefaultSlot(_activeEditingSlot.SlotNumber, _activeEditingSlot.PluginName, _activeEditingSlot.PluginType);
                // Same precedence as the picker: an installed plug-in with this name overrides the
                // native defaults.
                var dynPlug = _installedAudioPlugins.FirstOrDefault(v => v.Filename.Equals(_activeEditingSlot.PluginName, StringComparison.OrdinalIgnoreCase));
                if (dynPlug != null)
                {
                    def.Parameters.Clear();
                    foreach (var pName in dynPlug.ParameterNames) def.Parameters[pName] = 50.0;
                }
                // The whole dictionary is replaced; IsEnabled and DryWet are kept. The PluginType
                // passed to CreateDefaultSlot is not copied back.
                _activeEditingSlot.Parameters = def.Parameters;
                InspectPluginSlot(_activeEditingSlot);
                ApplyRackSoundChanges();
                SetStatusMessage($"Reset parameters for {_activeEditingSlot.PluginName}.");
            }
        }

        /// <summary>
        /// After a rack edit: live playback picks up the channel's chain, and the loaded clip's
        /// processed audio is rendered again (AudioEffectsEngine reads the chain through
        /// GetTrackPluginSlots).
        /// </summary>
        private void ApplyRackSoundChanges()
        {
            // While _isUpdatingUI is set, rack edits update only the slot objects. Playback,
            // rendering and the Active FX badge are left untouched.
            if (_isUpdatingUI) return;
            // If the panel is not inside a VideoEditorView, live playback is skipped, but the clip
            // render is still scheduled.
            FindParent<VideoEditorView>(this)?.UpdateLivePlaybackAudio();
            ScheduleAudioFxRender(_loadedClip);
            UpdateActiveFXTabBadge();
            // The Active FX list is rebuilt only while its tab is checked. The badge is updated
            // every time.
            if (TabActiveFX?.IsChecked == true) UpdateActiveFXListUI();
        }

        /// <summary>
        /// Lets the user pick a VST 2 plug-in, reads its parameter names, adds it to the installed
        /// list (InstalledAudioPlugins.txt) and loads it into the slot.
        /// </summary>
        private void PromptLoadVstForSlot(AudioPluginSlotItem slot)
        {
            // A .vst3 file goes through the same VST 2 reader as a .dll. It loads only if it
            // exports one of the VST 2 entry points.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load VST Plugin",
                Filter = "VST Plugins (*.dll;*.vst3)|*.dll;*.vst3"
            };
            // On cancel or failure the rack is redrawn, so the picker shows the slot's own plug-in
            // again instead of the browse entry.
            if (dialog.ShowDialog() != true)
            {
                RenderPluginSlotsRack();
                return;
            }

            List<string> parameterNames;
            try
            {
                // Any exception from the reader leaves the slot and the installed list unchanged.
                parameterNames = ReadVstParameterNames(dialog.FileName);
            }
            catch (Exception ex)
            {
                SetStatusMessage($"Could not load '{Path.GetFileName(dialog.FileName)}': {ex.Message}");
                RenderPluginSlotsRack();
                return;
            }

            var plugin = new DynamicPluginInfo
            {
                Filename = Path.GetFileNameWithoutExtension(dialog.FileName),
                FullPath = dialog.FileName,
                PluginType = Path.GetExtension(dialog.FileName).Equals(".vst3", StringComparison.OrdinalIgnoreCase) ? "VST3" : "VST2",
                ParameterNames = parameterNames
            };
            // Removing by full path, ignoring case, means loading the same file again replaces its
            // entry instead of adding a second one.
            _installedAudioPlugins.RemoveAll(p => p.FullPath.Equals(plugin.FullPath, StringComparison.OrdinalIgnoreCase));
            _installedAudioPlugins.Add(plugin);

            // Like a plug-in chosen from the picker, every parameter starts at 50.
            slot.PluginName = plugin.Filename;
            slot.PluginType = plugin.PluginType;
            slot.FilePath = plugin.FullPath;
            // The keys come from ReadVstParameterNames, which replaces empty names and repeats of
            // earlier names with "Param N".
            slot.Parameters = parameterNames.ToDictionary(n => n, n => 50.0);

            // Same order as a pick from the picker: set the active slot, apply the sound changes,
            // then redraw.
            InspectPluginSlot(slot);
            ApplyRackSoundChanges();
            RenderPluginSlotsRack();
            SetStatusMessage($"Loaded {plugin.PluginType} plug-in '{plugin.Filename}' ({parameterNames.Count} parameters) into slot {slot.SlotNumber}.");
            // Saved after the status line, so a write failure's notice is not overwritten.
            SaveInstalledAudioPlugins();
        }

        /// <summary>
        /// Opens the plug-in through its VST 2 entry point (VSTPluginMain, or main in older
        /// plug-ins), asks it for each parameter's name and closes it again.
        /// </summary>
        private static List<string> ReadVstParameterNames(string path)
        {
            // The plug-in's code runs inside this process for the duration of the call. A load
            // failure reports the Windows error code.
            IntPtr module = LoadLibrary(path);
            if (module == IntPtr.Zero)
                throw new InvalidOperationException($"Windows could not load it (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}); it must be a 64-bit plug-in.");
            try
            {
                IntPtr entry = GetProcAddress(module, "VSTPluginMain");
                // "main" is tried only when "VSTPluginMain" is not exported.
                if (entry == IntPtr.Zero) entry = GetProcAddress(module, "main");
                if (entry == IntPtr.Zero) throw new InvalidOperationException("it has no VST 2 entry point (VSTPluginMain).");

                // The host answers only audioMasterVersion (opcode 1), with 2400 for VST 2.4.
                VstDispatcherDelegate hostCallback = (effect, opcode, index, value, ptr, opt) => opcode == 1 ? (IntPtr)2400 : IntPtr.Zero;
                var main = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<VstPluginMainDelegate>(entry);
                // The plug-in receives only a native pointer to hostCallback. The delegate must
                // stay alive until the dispatcher calls below are done.
                IntPtr effectPtr = main(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(hostCallback));
                if (effectPtr == IntPtr.Zero) throw new InvalidOperationException("the plug-in did not start.");

                // The structure is copied out once, so numParams and dispatcher are read from this
                // snapshot.
                var aEffect = System.Runtime.InteropServices.Marshal.PtrToStructure<AEffect>(effectPtr);
                // The check compares against the fixed magic value that VST 2 effects carry in
                // their first field.
                if (aEffect.magic != 0x56737450) throw new InvalidOperationException("it is not a VST 2 plug-in.");
                var dispatcher = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<VstDispatcherDelegate>(aEffect.dispatcher);

                var names = new List<string>();
                // A single 256-byte buffer is reused for every parameter name and freed in the
                // finally block.
                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
                try
                {
                    dispatcher(effectPtr, 0, 0, IntPtr.Zero, IntPtr.Zero, 0); // effOpen
                    for (int i = 0; i < aEffect.numParams; i++)
                    {
                        // The buffer is zeroed before each call, so a plug-in that writes no name
                        // yields an empty string instead of the previous name.
                        System.Runtime.InteropServices.Marshal.Copy(new byte[256], 0, buffer, 256);
                        dispatcher(effectPtr, 8, i, IntPtr.Zero, buffer, 0); // effGetParamName
                        string name = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer)?.Trim();
                        // Trace: names "Cutoff", "", "Cutoff" become [Cutoff, Param 2, Param 3].
                        // Trimming happens before the duplicate test.
                        names.Add(string.IsNullOrEmpty(name) || names.Contains(name) ? $"Param {i + 1}" : name);
                    }
                    dispatcher(effectPtr, 1, 0, IntPtr.Zero, IntPtr.Zero, 0); // effClose
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
                // Keeps the callback delegate from being collected before this point, because the
                // plug-in held only a native pointer to it.
                GC.KeepAlive(hostCallback);
                return names;
            }
            finally
            {
                // Runs after a successful load on every path, including errors. The rack keeps
                // only the names and the path, not the loaded module.
                FreeLibrary(module);
            }
        }
    }
}
