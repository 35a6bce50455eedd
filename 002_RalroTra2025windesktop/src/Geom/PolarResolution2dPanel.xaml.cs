/*
 * Lets the user switch an optional polar resolution on or off and edit its linear and angular
 * steps. The model is never stored here: every read goes through GetterFunc and every replacement
 * goes through SetterFunc, so the owner holds the object. UpdateUI copies the model into the
 * controls, and the change handlers write edits back and raise OnModelChanged. The _isUpdating
 * flag stops events fired by UpdateUI's own writes from looping back into the model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Hi.Geom;
using Hi.Geom.Resolution;

namespace RalroTra_2025_win_desktop.Geom
{
    public partial class PolarResolution2dPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set while UpdateUI writes to the controls; assigning IsChecked or Text raises the
        /// checkbox and text events, and those handlers return early while this is true.
        /// </summary>
        private bool _isUpdating = false;

        /// <summary>
        /// Assigning a getter refreshes the controls at once; assigning SetterFunc does not.
        /// </summary>
        public Func<PolarResolution2d?>? GetterFunc
        {
            get => _getterFunc;
            set
            {
                _getterFunc = value;
                UpdateUI();
            }
        }

        public Action<PolarResolution2d?>? SetterFunc
        {
            get => _setterFunc;
            set
            {
                _setterFunc = value;
            }
        }

        private Func<PolarResolution2d?>? _getterFunc;
        private Action<PolarResolution2d?>? _setterFunc;

        private PolarResolution2d? Model => _getterFunc?.Invoke();

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action? OnModelChanged;

        public PolarResolution2dPanel()
        {
            InitializeComponent();
        }

        public void UpdateUI()
        {
            if (_isUpdating) return;

            try
            {
                _isUpdating = true;

                if (Model != null)
                {
                    EnableCheckBox.IsChecked = true;
                    LinearResolutionTextBox.IsEnabled = true;
                    AngleResolutionTextBox.IsEnabled = true;

                    // Linear values show three decimals, and angles are converted from radians to
                    // degrees with two, so 0.5 mm and 5 degrees appear as "0.500" and "5.00".
                    LinearResolutionTextBox.Text = Model.LinearResolution_mm.ToString("F3");
                    AngleResolutionTextBox.Text = MathUtil.ToDeg(Model.AngleResolution_rad).ToString("F2");
                }
                else
                {
                    EnableCheckBox.IsChecked = false;
                    LinearResolutionTextBox.IsEnabled = false;
                    AngleResolutionTextBox.IsEnabled = false;

                    LinearResolutionTextBox.Text = "";
                    AngleResolutionTextBox.Text = "";
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void EnableCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || _setterFunc == null) return;

            // Checking creates a resolution only when none exists, with defaults of 0.5 mm and 5
            // degrees; an existing model is left untouched.
            if (Model == null)
            {
                // 创建默认分辨率
                var newResolution = new PolarResolution2d(0.5, MathUtil.ToRad(5.0));
                _setterFunc(newResolution);
                UpdateUI();
                OnModelChanged?.Invoke();
            }
        }

        private void EnableCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || _setterFunc == null) return;

            _setterFunc(null);
            UpdateUI();
            OnModelChanged?.Invoke();
        }

        private void LinearResolutionTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || Model == null) return;

            // Text that does not parse as a number under the current culture is ignored, so the
            // model keeps its old value until the entry is valid; parsed values are written
            // straight into the owner's model object.
            if (double.TryParse(LinearResolutionTextBox.Text, out double resolution))
            {
                Model.LinearResolution_mm = resolution;
                OnModelChanged?.Invoke();
            }
        }

        private void AngleResolutionTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || Model == null) return;

            if (double.TryParse(AngleResolutionTextBox.Text, out double angleDeg))
            {
                Model.AngleResolution_rad = MathUtil.ToRad(angleDeg);
                OnModelChanged?.Invoke();
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
