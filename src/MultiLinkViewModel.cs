using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace FenviFen
{
    /// <summary>OVERLOAD / CHANGE-MODE combination modifier.</summary>
    public sealed class MultiLinkViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public const int MaxInputs = 20;          // hard ceiling
        public const int MaxSlots = 12;           // a single axis can hold 12 positions
        public const int MaxOutputs = 48;         // total buttons of the host device

        private bool _suppress;

        public int Index { get; set; }
        private bool _enabled;
        public string DisplayName { get; set; }
        private RotaryOption _rotary;
        public List<RotaryOption> RotaryOptions { get; set; }
        public Action<MultiLinkViewModel> Changed { get; set; }
        public Action<AssignSlotViewModel, Action<byte>> AssignRequested { get; set; }
        public Action<string> DuplicateWarning { get; set; }
        public Action<int, string> PositionNameEdited { get; set; }
        public Action<string> TitleEdited { get; set; }
        private byte _mode = FenviFenHidClient.CombiModeDual;                   // default DUAL
        private int _layerCount = MaxSlots;
        private int _inputCount = 2;
        private bool _hasAbsolute;
        private List<CombiModeOption> _modeOptions;

        public AssignSlotViewModel LayerCw { get; }
        public AssignSlotViewModel LayerCcw { get; }
        public AssignSlotViewModel Fn { get; }
        public List<AssignSlotViewModel> Inputs { get; }
        public List<AssignSlotViewModel> LayerControls { get; }
        public List<AssignSlotViewModel> Slots { get; }

        private string _title = string.Empty;

        public ObservableCollection<PositionNameViewModel> Positions { get; } =
            new ObservableCollection<PositionNameViewModel>();

        public MultiLinkViewModel()
        {
            LayerCw  = new AssignSlotViewModel { Caption = "Next layer" };
            LayerCcw = new AssignSlotViewModel { Caption = "Previous layer" };
            Fn       = new AssignSlotViewModel { Caption = "FN (modifier)" };

            Inputs = new List<AssignSlotViewModel>(MaxInputs);
            for (int i = 0; i < MaxInputs; i++) Inputs.Add(new AssignSlotViewModel { Caption = "Input " + (i + 1) });
            LayerControls = new List<AssignSlotViewModel> { LayerCw, LayerCcw, Fn };
            Slots = new List<AssignSlotViewModel>();
            // Inputs come first, then the three layer controls, so clearing Slots covers every
            // binding.
            Slots.AddRange(Inputs);
            Slots.AddRange(LayerControls);

            foreach (var s in Slots)
            {
                s.AssignRequested = RequestAssign;
                s.ClearRequested = RequestClear;
            }
            // Only inputs can be removed; the layer controls are just cleared.
            foreach (var s in Inputs) s.RemoveRequested = RemoveInput;
            RotaryAssign = new AssignSlotViewModel { Caption = "Rotary" };
            AddInputCommand = new RelayCommand(_ => AddInput());
            AddLayerCommand = new RelayCommand(_ => AddLayer());
            RotaryAssignCommand = new RelayCommand(_ =>
            {
                // The rotary cannot be assigned while the combi is disabled.
                if (_enabled && RotaryAssignRequested != null) RotaryAssignRequested(this);
            });
            // Applies Dual mode captions and visibility before first display.
            UpdateVisibility();
        }

        public ICommand AddInputCommand { get; }
        public ICommand AddLayerCommand { get; }
        public AssignSlotViewModel RotaryAssign { get; }
        public ICommand RotaryAssignCommand { get; }
        public Action<MultiLinkViewModel> RotaryAssignRequested { get; set; }

        public string RotaryDisplay
        {
            get
            {
                // 255 means no rotary, the same as a null selection.
                return (_rotary == null || _rotary.Index == 255) ? "Not set — click Assign, then turn the rotary" : _rotary.Name;
            }
        }

        public bool SetRotaryByIndex(byte idx)
        {
            // Index 255 never matches, so it returns false and leaves the selection unchanged.
            if (idx != 255 && RotaryOptions != null)
            {
                foreach (var r in RotaryOptions)
                {
                    if (r.Index == idx) { SelectedRotary = r; return true; }
                }
            }
            return false;
        }

        // ---- add inputs / add a layer ---------------------------------------------------
        public bool ShowInputEditor { get { return ShowInputCount; } }
        public bool ShowLayerEditor { get { return ShowLayerCount; } }
        public bool CanAddInput { get { return ShowInputCount && EffectiveN() < MaxInputCount; } }
        public bool CanAddLayer { get { return ShowLayerCount && EffectiveSlots() < MaxLayerCount; } }

        private void AddInput()
        {
            // Also guards against command invocation when the button would be disabled, since
            // CanAddInput includes the 48 budget.
            if (!CanAddInput) return;
            // Only the top slot is added, so existing bindings keep their positions; it is cleared
            // in case it held a stale value.
            _inputCount++;                      // the new input is the highest — nothing shifts
            Inputs[_inputCount - 1].Index = 255;
            UpdateInputVisibility();
            OnChanged(nameof(InputCount)); OnChanged(nameof(BudgetText));
            OnChanged(nameof(MaxLayerCount)); OnChanged(nameof(LayerLimitText));
            OnChanged(nameof(CanAddInput)); OnChanged(nameof(CanAddLayer)); Raise();
        }

        private void RemoveInput(AssignSlotViewModel slot)
        {
            if (!ShowInputCount) return;                 // single-control has no Input N to remove
            int n = EffectiveN();
            // At least one input always remains.
            if (n <= 1) return;                          // nothing left to remove
            int pos = Inputs.IndexOf(slot);
            // Slots beyond the effective count are hidden and ignored.
            if (pos < 0 || pos >= n) return;             // slots beyond the count aren't usable
            // Removing an input shifts every later binding up one place so the bound inputs stay
            // contiguous from Input 1; removing Input 2 of 4 moves 3 to 2 and 4 to 3.
            for (int i = pos; i < n - 1; i++) Inputs[i].Index = Inputs[i + 1].Index;   // shift up
            // After the shift the last used slot would repeat its neighbour's binding, so it is
            // cleared to 255.
            Inputs[n - 1].Index = 255;                   // the last one is now empty
            _inputCount = n - 1;                         // shrinking the budget raises every Max
            UpdateInputVisibility();
            OnChanged(nameof(InputCount)); OnChanged(nameof(BudgetText));
            OnChanged(nameof(MaxLayerCount)); OnChanged(nameof(LayerLimitText));
            OnChanged(nameof(CanAddInput)); OnChanged(nameof(CanAddLayer)); Raise();
        }

        private void AddLayer()
        {
            if (!CanAddLayer) return;
            // Uses the effective count so the new layer follows the ones actually in use.
            _layerCount = EffectiveSlots() + 1;          // a new empty row; only one can be added at a time
            SyncLabels();                                // the added layer's name defaults to "LAYER n"
            OnChanged(nameof(LayerCount)); OnChanged(nameof(BudgetText));
            OnChanged(nameof(MaxInputCount)); OnChanged(nameof(InputLimitText));
            OnChanged(nameof(CanAddInput)); OnChanged(nameof(CanAddLayer)); Raise();
        }

        private void RemoveLayer(int pos)
        {
            if (!ShowLayerCount) return;
            int s = EffectiveSlots();
            // At least one layer always remains.
            if (s <= 1 || pos < 0 || pos >= s) return;
            // Only names move up; the Positions rows themselves stay, and SyncLabels then drops
            // the surplus last row, so each row keeps its Position number.
            for (int i = pos; i < s - 1; i++) Positions[i].Name = Positions[i + 1].Name;   // shift names up
            _layerCount = s - 1;                         // drops the last layer; shrinking raises Max per-input
            SyncLabels();
            OnChanged(nameof(LayerCount)); OnChanged(nameof(BudgetText));
            OnChanged(nameof(MaxInputCount)); OnChanged(nameof(InputLimitText));
            OnChanged(nameof(CanAddInput)); OnChanged(nameof(CanAddLayer)); Raise();
        }

        public bool HasAbsoluteRotary
        {
            get { return _hasAbsolute; }
            // The option list is rebuilt on next read because Absolute is only listed when an
            // absolute rotary exists; the mode is then coerced to one still listed, and a coerced
            // mode refreshes what depends on it (like a device load, without a device write).
            set
            {
                if (_hasAbsolute != value)
                {
                    byte old = _mode;
                    _hasAbsolute = value; _modeOptions = null; CoerceMode(); OnChanged(nameof(ModeOptions)); OnChanged(nameof(SelectedMode));
                    if (_mode != old) { UpdateVisibility(); RaiseModeDeps(); }
                }
            }
        }

        public List<CombiModeOption> ModeOptions
        {
            get
            {
                if (_modeOptions == null)
                {
                    var list = new List<CombiModeOption>();
                    if (_hasAbsolute) list.Add(new CombiModeOption { Name = "Absolute rotary", Value = FenviFenHidClient.CombiModeAbsolute });
                    list.Add(new CombiModeOption { Name = "Dual control", Value = FenviFenHidClient.CombiModeDual });
                    list.Add(new CombiModeOption { Name = "Single control", Value = FenviFenHidClient.CombiModeSingle });
                    list.Add(new CombiModeOption { Name = "FN – 2 Layers", Value = FenviFenHidClient.CombiModeFn });
                    _modeOptions = list;
                }
                return _modeOptions;
            }
        }

        /// <summary>Falls back to DUAL (1) if the current mode is no longer offered.</summary>
        private void CoerceMode()
        {
            foreach (var o in ModeOptions) { if (o.Value == _mode) return; }
            _mode = FenviFenHidClient.CombiModeDual;
        }

        public CombiModeOption SelectedMode
        {
            get
            {
                foreach (var o in ModeOptions) { if (o.Value == _mode) return o; }
                // Fallback only; CoerceMode normally keeps _mode within the list.
                return ModeOptions[0];
            }
            set
            {
                // Same value or null is ignored so rebinding the selection does not trigger a
                // device write.
                if (value == null || _mode == value.Value) return;
                _mode = value.Value;
                // UpdateVisibility clamps counts first, since switching mode changes both
                // effective dimensions (Single fixes inputs at 2, FN fixes layers at 2).
                UpdateVisibility();
                OnChanged(nameof(SelectedMode));
                RaiseModeDeps();
                Raise();
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; OnChanged(nameof(Enabled)); Raise(); } }
        }

        public RotaryOption SelectedRotary
        {
            get { return _rotary; }
            set
            {
                // Compared by reference, so reselecting an equal but distinct RotaryOption object
                // still runs the full update.
                if (!ReferenceEquals(_rotary, value))
                {
                    _rotary = value;
                    // A rotary with a bigger position count (e.g. a 0-12 rotary) shrinks the
                    // Layer/Input budget (2×12 = 24 > 20) — pull both back so the sums still fit.
                    ClampToLimits();
                    SyncLabels();
                    OnChanged(nameof(SelectedRotary));
                    OnChanged(nameof(RotaryDisplay));
                    UpdateInputVisibility();
                    OnChanged(nameof(BudgetText)); OnChanged(nameof(InputCount));
                    OnChanged(nameof(MaxInputCount)); OnChanged(nameof(InputLimitText));
                    OnChanged(nameof(MaxLayerCount)); OnChanged(nameof(LayerLimitText));
                    OnChanged(nameof(SlotCountText));
                    OnChanged(nameof(CanAddInput)); OnChanged(nameof(CanAddLayer));
                    Raise();
                }
            }
        }

        public int LayerCount
        {
            get { return _layerCount; }
            set
            {
                // Clamps to 1..12 first, then to what the current input count leaves of 48; with 5
                // inputs, asking for 12 yields 9.
                int v = value < 1 ? 1 : (value > MaxSlots ? MaxSlots : value);   // a single axis holds up to 12 positions
                v = ClampBudget(v, EffectiveN());
                if (_layerCount != v)
                {
                    _layerCount = v;
                    SyncLabels();
                    OnChanged(nameof(LayerCount));
                    OnChanged(nameof(BudgetText));
                    // Layers × inputs must stay ≤ 48 (e.g. 12 layers leaves only 4 inputs).
                    OnChanged(nameof(MaxInputCount)); OnChanged(nameof(InputLimitText));
                    Raise();
                }
            }
        }

        public int InputCount
        {
            get { return _inputCount; }
            set
            {
                // Clamps to 1..20, then to the budget left by the layer count; with 12 layers,
                // asking for 6 yields 4.
                int v = value < 1 ? 1 : (value > MaxInputs ? MaxInputs : value);
                v = ClampBudget(v, EffectiveSlots());
                if (_inputCount != v)
                {
                    _inputCount = v;
                    UpdateInputVisibility();
                    OnChanged(nameof(InputCount));
                    OnChanged(nameof(BudgetText));
                    OnChanged(nameof(MaxLayerCount)); OnChanged(nameof(LayerLimitText));
                    Raise();
                }
            }
        }

        public bool ShowRotary { get { return _mode == FenviFenHidClient.CombiModeAbsolute; } }
        public bool ShowLayerCount { get { return _mode == FenviFenHidClient.CombiModeDual || _mode == FenviFenHidClient.CombiModeSingle; } }
        // Single control has exactly 2 inputs (+ / −) used to change the layer — no count.
        public bool ShowInputCount { get { return _mode != FenviFenHidClient.CombiModeSingle; } }
        public bool ShowLayerNav { get { return _mode == FenviFenHidClient.CombiModeDual; } }
        public bool ShowFn { get { return _mode == FenviFenHidClient.CombiModeSingle || _mode == FenviFenHidClient.CombiModeFn; } }
        // Absolute rotary has no layer count (the position == the layer); dual has the
        // LAYER COUNT box instead — so the slot count info is shown only for Absolute.
        public bool ShowSlotCount { get { return !ShowLayerCount; } }
        public string SlotCountText { get { return EffectiveSlots() + (_mode == FenviFenHidClient.CombiModeAbsolute ? " positions" : " layers"); } }

        public string ModeText
        {
            get
            {
                switch (_mode)
                {
                    case FenviFenHidClient.CombiModeAbsolute: return "The active layer matches the current position of the selected rotary switch.";
                    case FenviFenHidClient.CombiModeSingle: return "Hold FN and use the increment/decrement inputs to change the active layer.";
                    case FenviFenHidClient.CombiModeFn: return "Hold FN to use Layer 2. Release it to return to Layer 1.";
                    default: return "Switch between layers using dedicated layer buttons.";
                }
            }
        }

        // Outputs = layers x inputs in layered modes; layers x 2 in Single mode; rotary positions x inputs in Absolute.
        public string BudgetText { get { return EffectiveOutputs() + " / " + MaxOutputs + " output buttons"; } }
        public bool OverBudget { get { return EffectiveOutputs() > MaxOutputs; } }

        // HARD CAP — layers and inputs multiply: a layer × input combo is ONE joystick output, so
        // layers × inputs must stay ≤ 48 or the surplus never reaches the game. Cap each dimension
        // so the combo count can still fill 48; selecting more is impossible (up-down / clamped).
        public int MaxLayerCount
        {
            get
            {
                int inputs = EffectiveN();
                // Integer division rounds down, so 5 inputs give 48 / 5 = 9 layers (45 outputs),
                // never 10.
                int cap = inputs > 0 ? MaxOutputs / inputs : MaxSlots;
                if (cap > MaxSlots) cap = MaxSlots;
                return cap >= 1 ? cap : 1;
            }
        }
        public int MaxInputCount
        {
            get
            {
                int layers = EffectiveSlots();
                // With the rotary not chosen in Absolute mode the slot count is 0, so the input
                // cap falls back to the 20-input ceiling.
                int cap = layers > 0 ? MaxOutputs / layers : MaxInputs;
                if (cap > MaxInputs) cap = MaxInputs;
                return cap >= 1 ? cap : 1;
            }
        }
        public string LayerLimitText { get { return "max " + MaxLayerCount.ToString(); } }
        public string InputLimitText { get { return "max " + MaxInputCount.ToString(); } }

        // Effective counts used by the button budget:
        //   Absolute (0)      → #Positions (rotary) × #Inputs
        //   Dual (1)          → #Layers × #Inputs
        //   Single (2)        → #Layers ×   2       (the + / − inputs)
        //   FN – 2 Layers (3) →   2     × #Inputs   (FN + each input is one output on each layer)
        private int EffectiveN() { return _mode == FenviFenHidClient.CombiModeSingle ? 2 : _inputCount; }
        private int EffectiveSlots()
        {
            switch (_mode)
            {
                // Absolute mode uses the rotary's position count; with no rotary it is 0, which
                // leaves 0 outputs and no position rows.
                case FenviFenHidClient.CombiModeAbsolute: return _rotary == null ? 0 : _rotary.PositionCount;
                // FN mode always has exactly two layers, FN released and FN held.
                case FenviFenHidClient.CombiModeFn: return 2;
                default: return _layerCount;
            }
        }
        public int EffectiveOutputs() { return EffectiveSlots() * EffectiveN(); }
        public int EffectiveSlotCount { get { return EffectiveSlots(); } }

        /// <summary>Synchronises the individual POSITION-N labels to the effective slot count:
        /// preserves existing names where possible and fills new ones with their default.</summary>
        private void SyncLabels()
        {
            // Rows are trimmed or appended at the end only, so names of the remaining rows are
            // kept.
            int need = EffectiveSlots(); if (need < 0) need = 0;
            while (Positions.Count > need) Positions.RemoveAt(Positions.Count - 1);
            while (Positions.Count < need)
            {
                int pos = Positions.Count;
                var vm = new PositionNameViewModel { Position = pos, Name = "LAYER " + (pos + 1) };
                // pos is captured per row, so the callback reports the position the row was
                // created at, not the loop's final count.
                vm.Changed = () => { var cb = PositionNameEdited; if (cb != null) cb(pos, vm.Name); };
                // Reads vm.Position at call time rather than the captured pos.
                vm.RemoveRequested = () => RemoveLayer(vm.Position);
                Positions.Add(vm);
            }

            // Only layers can go away, and the combi keeps at least one.
            bool canRemove = ShowLayerCount && Positions.Count > 1;
            foreach (var p in Positions) p.CanRemove = canRemove;
            OnChanged(nameof(HasPositions));
        }

        /// <summary>Largest value of one dimension that keeps <c>candidate x otherDim</c> within 48.
        /// Returns candidate unchanged when the other dimension is still being filled (otherDim == 0).</summary>
        private static int ClampBudget(int candidate, int otherDim)
        {
            // A zero other dimension happens in Absolute mode before a rotary is chosen; without
            // this check the division would throw.
            if (otherDim < 1) return candidate;
            int max = MaxOutputs / otherDim;
            // Keeps the result at least 1 even if the other dimension ever exceeds 48.
            if (max < 1) max = 1;
            return candidate <= max ? candidate : max;
        }

        private void UpdateInputVisibility()
        {
            int n = EffectiveN();
            // Removal only exists where there is a free choice — not in single control (2 fixed inputs).
            bool canRemove = ShowInputCount && n > 1;
            for (int i = 0; i < Inputs.Count; i++)
            {
                // All 20 slots always exist; only the first n are shown.
                Inputs[i].Visible = i < n;
                Inputs[i].CanRemove = canRemove;
            }
        }

        private void ClampToLimits()
        {
            // Keep every dimension within the hard per-part cap (≤ 20 inputs, ≤ 12 slots) so the
            // input/layer budget can never go negative.
            if (_inputCount > MaxInputs) _inputCount = MaxInputs;
            if (_layerCount > MaxSlots) _layerCount = MaxSlots;
            if (_inputCount < 1) _inputCount = 1;
            if (_layerCount < 1) _layerCount = 1;

            // layers x inputs <= 48 (hard cap). Shrink the other dimension, never grow it.
            int slots = EffectiveSlots();
            // In Absolute mode the slot count is the rotary's position count, which the rotary may
            // set above the stored layer count, so the input count is cut here; 24 positions leave
            // 48 / 24 = 2 inputs.
            if (slots > 0 && _inputCount > MaxOutputs / slots)
                _inputCount = MaxOutputs / slots;
            if (_inputCount < 1) _inputCount = 1;

            int n = EffectiveN();
            if (n > 0 && _layerCount > MaxOutputs / n)
                _layerCount = MaxOutputs / n;
            if (_layerCount < 1) _layerCount = 1;

            // Inputs beyond the effective count are cleared so InputIndices and a later AddInput
            // never revive stale bindings.
            for (int i = EffectiveN(); i < Inputs.Count; i++) Inputs[i].Index = 255;
        }

        private void UpdateVisibility()
        {
            ClampToLimits();
            bool singleSlot = (_mode == FenviFenHidClient.CombiModeSingle);
            // Single control reuses the first two input slots as Increment and Decrement, so their
            // captions are relabelled rather than using separate slots.
            Inputs[0].Caption = singleSlot ? "Increment" : "Input 1";
            Inputs[1].Caption = singleSlot ? "Decrement" : "Input 2";
            for (int i = 2; i < Inputs.Count; i++) Inputs[i].Caption = "Input " + (i + 1);
            LayerCw.Visible = ShowLayerNav;
            LayerCcw.Visible = ShowLayerNav;
            Fn.Visible = ShowFn;
            UpdateInputVisibility();
        }

        private void RaiseModeDeps()
        {
            SyncLabels();
            OnChanged(nameof(ShowRotary)); OnChanged(nameof(ShowLayerCount));
            OnChanged(nameof(ShowInputCount));
            OnChanged(nameof(ShowLayerNav)); OnChanged(nameof(ShowFn));
            OnChanged(nameof(ModeText)); OnChanged(nameof(BudgetText));
            // FN grabs an input (single control), so the max input + each layer cap changes.
            OnChanged(nameof(MaxLayerCount)); OnChanged(nameof(MaxInputCount));
            OnChanged(nameof(LayerLimitText)); OnChanged(nameof(InputLimitText));
            OnChanged(nameof(ShowSlotCount)); OnChanged(nameof(SlotCountText));
            OnChanged(nameof(ShowInputEditor)); OnChanged(nameof(ShowLayerEditor));
            OnChanged(nameof(CanAddInput)); OnChanged(nameof(CanAddLayer));
        }

        private void RequestAssign(AssignSlotViewModel slot)
        {
            // Assignment is ignored while the combi is disabled.
            if (!_enabled) return;
            var cb = AssignRequested;
            // The callback receives the chosen index later and writes it into the slot; nothing is
            // stored unless the callback invokes it.
            if (cb != null) cb(slot, idx => { slot.Index = idx; Raise(); });
        }

        private void RequestClear(AssignSlotViewModel slot) { slot.Index = 255; Raise(); }

        private void Raise()
        {
            // Changed is the hook that pushes the config to the device, so every edit that should
            // reach it ends in Raise.
            if (!_suppress && Changed != null) Changed(this);
        }

        public byte Mode { get { return _mode; } }

        /// <summary>Rotary index to send: 255 unless a rotary is chosen.</summary>
        public byte RotaryIndexOrNone { get { return _rotary == null ? (byte)255 : _rotary.Index; } }

        /// <summary>SLOTS byte: 1..12 per mode — the firmware takes it verbatim, so every mode uses
        /// the number of layers it actually has (the layer count in dual/single, 2 in FN, #positions in absolute).</summary>
        public byte EffectiveLayerCount { get { return (byte)EffectiveSlots(); } }

        /// <summary>Number of valid input indices (what fits the button cap).</summary>
        public byte EffectiveInputCount { get { return (byte)EffectiveN(); } }

        /// <summary>The inputs to send: just the first EffectiveInputCount.</summary>
        public byte[] InputIndices()
        {
            int n = EffectiveN();
            // Length equals the effective input count, so Single always yields two indices
            // whatever InputCount holds.
            var arr = new byte[n];
            for (int i = 0; i < n; i++) arr[i] = Inputs[i].Index;
            return arr;
        }

        /// <summary>Populate fields from the device combi read. Does NOT touch the device.</summary>
        public void SetSilently(FenviFenHidClient.CombiConfig cfg)
        {
            // While _suppress is set, Raise does nothing, so loading a device read never triggers
            // the Changed write-back; it must be cleared at the end.
            _suppress = true;
            _mode = cfg.Mode;
            // A mode the device reports that is not offered (for example Absolute without an
            // absolute rotary) falls back to Dual before anything derives from it.
            CoerceMode();
            // Returns null when RotaryOptions is unset or holds no match, which RotaryDisplay
            // shows as not set.
            _rotary = FindRotary(cfg.RotaryIndex);
            // Hard cap to MaxInputs (20) so a device that reports MIN_N=21 can't break the design.
            _layerCount = cfg.Slots < 1 ? 1 : (cfg.Slots > MaxSlots ? MaxSlots : cfg.Slots);
            _inputCount = cfg.InputCount < 1 ? 1 : (cfg.InputCount > MaxInputs ? MaxInputs : cfg.InputCount);
            _enabled = cfg.Enabled != 0;
            for (int i = 0; i < Inputs.Count; i++)
                Inputs[i].Index = (i < cfg.Inputs.Length) ? cfg.Inputs[i] : (byte)255;
            LayerCw.Index = cfg.LayerCwIndex;
            LayerCcw.Index = cfg.LayerCcwIndex;
            Fn.Index = cfg.FnIndex;
            // Runs ClampToLimits, so counts read from the device are also cut to the 48-output
            // budget.
            UpdateVisibility();
            OnChanged(nameof(Enabled));
            OnChanged(nameof(SelectedMode));
            OnChanged(nameof(SelectedRotary));
            OnChanged(nameof(RotaryDisplay));
            OnChanged(nameof(LayerCount));
            OnChanged(nameof(InputCount));
            RaiseModeDeps();
            // No Raise follows, so the loaded values are not pushed back.
            _suppress = false;
        }

        /// <summary>Reset to the "new" defaults (dual mode, no rotary, empty bindings).</summary>
        public void ResetForNew()
        {
            _suppress = true;
            _mode = FenviFenHidClient.CombiModeDual;
            _rotary = null;
            _inputCount = 2;
            // Two inputs times 12 layers gives 24 outputs, within 48.
            _layerCount = MaxSlots;   // dual control covers the full 12-layer ceiling
            // 255 marks a slot as empty everywhere in this model.
            foreach (var s in Slots) s.Index = 255;
            UpdateVisibility();
            OnChanged(nameof(SelectedMode));
            OnChanged(nameof(SelectedRotary));
            RaiseModeDeps();
            _suppress = false;
        }

        /// <summary>Clear everything back to nothing + disable (the slot is then empty). No device I/O.</summary>
        public void Remove()
        {
            _suppress = true;
            _enabled = false;
            OnChanged(nameof(Enabled));
            foreach (var s in Slots) s.Index = 255;
            // Raise is called after _suppress is cleared on purpose; if it ran while suppressed
            // the emptied config would never be sent.
            _suppress = false;                  // keep the card's values for display — don't reset
            Raise();                            // push the now-empty config to the device
        }

        /// <summary>Force a device write from the current fields (used after selecting a rotary).</summary>
        public void Push() { Raise(); }

        /// <summary>OVERLOAD/COMBI name — a human-facing identifier (up to 10 visible characters).
        /// Not sent to the device; the slot position stays the real identity.</summary>
        public string Title
        {
            get { return _title; }
            set
            {
                string v = value ?? string.Empty;
                if (_title != v)
                {
                    _title = v;
                    OnChanged(nameof(Title));
                    var cb = TitleEdited; if (cb != null) cb(_title);
                }
            }
        }

        /// <summary>Set the title without firing TitleEdited (used when loading presets).</summary>
        public void SetTitleSilently(string title)
        {
            string v = title ?? string.Empty;
            if (_title != v) { _title = v; OnChanged(nameof(Title)); }
        }

        /// <summary>True when there is at least one position name row.</summary>
        public bool HasPositions { get { return Positions.Count > 0; } }

        /// <summary>Bulk-load saved position names (presets / device read) without firing a per-name push.</summary>
        public void SetPositionNames(string[] names)
        {
            // Replaces all rows; names are not checked against the effective slot count here.
            Positions.Clear();
            if (names != null)
                for (int i = 0; i < names.Length; i++)
                {
                    int pos = i;
                    var vm = new PositionNameViewModel { Position = i, Name = names[i] };
                    vm.Changed = () => { var cb = PositionNameEdited; if (cb != null) cb(pos, vm.Name); };
                    vm.RemoveRequested = () => RemoveLayer(vm.Position);
                    Positions.Add(vm);
                }
            bool canRemove = ShowLayerCount && Positions.Count > 1;
            foreach (var p in Positions) p.CanRemove = canRemove;
            OnChanged(nameof(HasPositions));
        }

        private RotaryOption FindRotary(byte i)
        {
            if (RotaryOptions != null)
                foreach (var r in RotaryOptions)
                    if (r.Index == i) return r;
            return null;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
    }
}
