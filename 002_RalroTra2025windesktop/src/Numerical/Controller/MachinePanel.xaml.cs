/*
 * Binds this WPF panel's text boxes and axis check boxes to the NC environment of the machining
 * project currently held by LocalProjectService, in both directions. When the panel loads, and on
 * each project change, it fills every box from NcEnv, converting rotary limits from radians to
 * degrees and rotary speeds from rad/s to RPM. While filling, the shared _isFilling flag mutes the
 * TextChanged handlers. Each handler parses its own box and passes a write of the parsed value,
 * converted back to NcEnv units, to one LooseRunner. Axis check-box clicks write nothing to NcEnv;
 * they reset the box from it.
 */
using Hi.Common;
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Numerical.Controller
{
    public partial class MachinePanel : UserControl
    {
        /// <summary>
        /// The one runner for all edits: every TextChanged handler hands its NcEnv write to TryRun
        /// as a lambda rather than assigning directly.
        /// </summary>
        LooseRunner _looseRunner;

        /// <summary>
        /// True while the boxes are filled from NcEnv, so their change handlers do not write the
        /// formatted (rounded) text back.
        /// </summary>
        bool _isFilling;

        /// <summary>
        /// Resolved again on each access through the service's current project, so after a project
        /// change every handler sees the new environment. It is null when there is no project or no
        /// runner, and every method checks for that first.
        /// </summary>
        Hi.Numerical.NcEnv NcEnv => MachiningProject?.NcRunner?.NcEnv;

        public LocalProjectService MachiningProjectService { get; }

        /// <summary>
        /// Null until the service holds a project; NcEnv reaches the environment through this with
        /// null-conditional access.
        /// </summary>
        public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;

        public MachinePanel()
        {
            // Resolved before InitializeComponent. GetRequiredService throws if
            // LocalProjectService is not registered, so the panel cannot be built without it.
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

            InitializeComponent();
            
            _looseRunner = new LooseRunner();
            
            // The service event is subscribed in OnLoaded and removed in OnUnloaded, so an
            // unloaded panel is not kept refreshing by the service.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once for the same control, for example when it is
            // re-parented. Removing before adding keeps exactly one subscription, so a project
            // change does not refill the boxes twice.
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
            MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;
            // Fills the boxes at once, because a project may already be loaded before the panel
            // appears and no change event would arrive for it.
            OnServiceProjectChanged(
                this.MachiningProject,
                this.MachiningProjectService?.MachiningProjectPath);
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        }

        void OnServiceProjectChanged(MachiningProject project, string path)
        {
            // The event arguments are ignored; UpdateUiFromProject reads the project again through
            // the service.
            UpdateUiFromProject();
        }

        // NcEnv에서 UI 컨트롤로 데이터 로드
        void UpdateUiFromProject()
        {
            try
            {
                // With no environment the boxes keep their previous text. Every handler then
                // returns early, so edits made in them go nowhere.
                if (NcEnv == null) return;
                // Set before the first Text assignment because each assignment raises TextChanged
                // synchronously. Without it, a handler would parse the formatted text and write
                // the rounded value back. For example, a feedrate of 12345.678 shown as "12345.7"
                // under G6 would replace the exact value.
                _isFilling = true;

                // Rapid Feedrate (mm/min)
                RapidFeedrateTextBox.Text = NcEnv.RapidFeedrate_mmdmin.ToString("G6");

                // Tooling Time (seconds)
                ToolingTimeTextBox.Text = NcEnv.ToolingTime.TotalSeconds.ToString("G6");

                // Stroke Limits XYZ (mm)
                StrokeMinXTextBox.Text = NcEnv.StrokeLimitXyz_mm.Min.X.ToString("F4");
                StrokeMinYTextBox.Text = NcEnv.StrokeLimitXyz_mm.Min.Y.ToString("F4");
                StrokeMinZTextBox.Text = NcEnv.StrokeLimitXyz_mm.Min.Z.ToString("F4");
                StrokeMaxXTextBox.Text = NcEnv.StrokeLimitXyz_mm.Max.X.ToString("F4");
                StrokeMaxYTextBox.Text = NcEnv.StrokeLimitXyz_mm.Max.Y.ToString("F4");
                StrokeMaxZTextBox.Text = NcEnv.StrokeLimitXyz_mm.Max.Z.ToString("F4");

                // Axis Enabled
                AxisEnabledACheckBox.IsChecked = NcEnv.IsAxisExisted(0);
                AxisEnabledBCheckBox.IsChecked = NcEnv.IsAxisExisted(1);
                // The three check boxes must be set before UpdateRotaryControlStates runs, because
                // it reads their IsChecked values and not NcEnv.
                AxisEnabledCCheckBox.IsChecked = NcEnv.IsAxisExisted(2);

                // Update rotary control states
                UpdateRotaryControlStates();

                // Rotary limits (Degrees) and Max Speed (RPM)
                // 축이 존재할 때만 값을 표시
                for (int i = 0; i < 3; i++)
                {
                    // Only existing axes get their limit and speed boxes refreshed. The others
                    // keep their current text and were just disabled by UpdateRotaryControlStates.
                    if (NcEnv.IsAxisExisted(i))
                    {
                        double minDeg = GetRotaryMinDegrees(i);
                        double maxDeg = GetRotaryMaxDegrees(i);
                        double maxRpm = GetRotaryMaxRpm(i);

                        // i maps 0, 1 and 2 to A, B and C, the same order used by IsAxisExisted
                        // and by the At index in the getters.
                        switch (i)
                        {
                            case 0: // A axis
                                RotaryMinATextBox.Text = minDeg.ToString("F4");
                                RotaryMaxATextBox.Text = maxDeg.ToString("F4");
                                RotaryMaxSpeedATextBox.Text = maxRpm.ToString("F4");
                                break;
                            case 1: // B axis
                                RotaryMinBTextBox.Text = minDeg.ToString("F4");
                                RotaryMaxBTextBox.Text = maxDeg.ToString("F4");
                                RotaryMaxSpeedBTextBox.Text = maxRpm.ToString("F4");
                                break;
                            case 2: // C axis
                                RotaryMinCTextBox.Text = minDeg.ToString("F4");
                                RotaryMaxCTextBox.Text = maxDeg.ToString("F4");
                                RotaryMaxSpeedCTextBox.Text = maxRpm.ToString("F4");
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any getter stops the fill at that point and is shown with this
                // panel. Boxes not yet reached keep their old text.
                ex.ShowException(this);
            }
            finally
            {
                // Placed in finally so that neither the early return nor an exception leaves the
                // handlers muted for good.
                _isFilling = false;
            }
        }

        // 회전축 컨트롤 활성화 상태 업데이트
        void UpdateRotaryControlStates()
        {
            // A축 컨트롤들
            RotaryMinATextBox.IsEnabled = AxisEnabledACheckBox.IsChecked == true;
            // IsChecked is a bool?, so comparing with true turns an indeterminate (null) state
            // into disabled.
            RotaryMaxATextBox.IsEnabled = AxisEnabledACheckBox.IsChecked == true;
            RotaryMaxSpeedATextBox.IsEnabled = AxisEnabledACheckBox.IsChecked == true;

            // B축 컨트롤들
            RotaryMinBTextBox.IsEnabled = AxisEnabledBCheckBox.IsChecked == true;
            RotaryMaxBTextBox.IsEnabled = AxisEnabledBCheckBox.IsChecked == true;
            RotaryMaxSpeedBTextBox.IsEnabled = AxisEnabledBCheckBox.IsChecked == true;

            // C축 컨트롤들
            RotaryMinCTextBox.IsEnabled = AxisEnabledCCheckBox.IsChecked == true;
            RotaryMaxCTextBox.IsEnabled = AxisEnabledCCheckBox.IsChecked == true;
            RotaryMaxSpeedCTextBox.IsEnabled = AxisEnabledCCheckBox.IsChecked == true;
        }

        // 회전축 제원 읽기 헬퍼 메서드들
        double GetRotaryMinDegrees(int axis)
        {
            // Returns 0 when there is no environment. Otherwise it converts radians to degrees by
            // multiplying by 180/π, e.g. -π rad gives -180, shown as "-180.0000".
            if (NcEnv == null) return 0;
            // StrokeLimitAbc_rad를 사용
            return NcEnv.StrokeLimitAbc_rad.MemberAt(0).At(axis) * 180 / Math.PI;
        }

        /// <summary>
        /// Reads member 1 of StrokeLimitAbc_rad where the min getter reads member 0. For example,
        /// π/2 rad gives 90 degrees.
        /// </summary>
        double GetRotaryMaxDegrees(int axis)
        {
            if (NcEnv == null) return 0;
            // StrokeLimitAbc_rad를 사용
            return NcEnv.StrokeLimitAbc_rad.MemberAt(1).At(axis) * 180 / Math.PI;
        }

        /// <summary>
        /// Converts rad/s to revolutions per minute: multiply by 60 seconds, then divide by 2π rad
        /// per revolution. So 2π rad/s gives 60 RPM, and 10 rad/s gives about 95.4930.
        /// </summary>
        double GetRotaryMaxRpm(int axis)
        {
            if (NcEnv == null) return 0;
            // MaxRotarySpeedABC_radds를 사용 (rad/s to RPM 변환)
            // 실제 축 인덱스 (0=A, 1=B, 2=C)
            return NcEnv.MaxRotarySpeedABC_radds.At(axis) * 60.0 / (2.0 * Math.PI);
        }

        // 회전축 제원 저장 헬퍼 메서드들
        void SetRotaryMinDegrees(int axis, double degrees)
        {
            if (NcEnv == null) return;
            // Inverse of GetRotaryMinDegrees: 90 degrees becomes π/2 ≈ 1.5708 rad, which reads
            // back as 90.
            double rad = degrees * Math.PI / 180.0;
            // StrokeLimitAbc_rad의 Min 값을 설정
            NcEnv.StrokeLimitAbc_rad.MemberAt(0).At(axis) = rad;
        }

        /// <summary>
        /// Writes member 1, the entry GetRotaryMaxDegrees reads, so a value typed into a max box is
        /// what the next fill shows.
        /// </summary>
        void SetRotaryMaxDegrees(int axis, double degrees)
        {
            if (NcEnv == null) return;
            double rad = degrees * Math.PI / 180.0;
            // StrokeLimitAbc_rad의 Max 값을 설정
            NcEnv.StrokeLimitAbc_rad.MemberAt(1).At(axis) = rad;
        }

        void SetRotaryMaxRpm(int axis, double rpm)
        {
            if (NcEnv == null) return;
            // Inverse of GetRotaryMaxRpm: 60 RPM becomes 2π ≈ 6.2832 rad/s, so a round trip keeps
            // the value up to floating-point error.
            double radPerSec = rpm * 2.0 * Math.PI / 60.0;
            // 실제 축 인덱스 (0=A, 1=B, 2=C)
            NcEnv.MaxRotarySpeedABC_radds.At(axis) = radPerSec;
        }

        // UI에서 NcEnv로 데이터 저장
        private void RapidFeedrateTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Skips writes during a fill and when no environment is loaded.
                if (NcEnv == null || _isFilling) return;
                
                // TryParse uses the current culture. Text that does not parse, such as an empty
                // box or a lone minus sign while typing, writes nothing, and NcEnv keeps its last
                // value. Each keystroke raises TextChanged, so typing "1500" writes 1, 15, 150 and
                // then 1500.
                if (double.TryParse(RapidFeedrateTextBox.Text, out double value))
                {
                    // value is parsed here and captured. The lambda only assigns it, and its token
                    // parameter is unused.
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.RapidFeedrate_mmdmin = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void ToolingTimeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                // The box holds seconds, so 2.5 becomes a TimeSpan of 2.5 s, matching the
                // TotalSeconds the fill displays.
                if (double.TryParse(ToolingTimeTextBox.Text, out double seconds))
                {
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.ToolingTime = TimeSpan.FromSeconds(seconds);
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void StrokeMinXTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                // The six stroke handlers share this shape. They differ only in the box read and
                // the Min or Max coordinate written, in millimetres with no unit conversion.
                if (double.TryParse(StrokeMinXTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.StrokeLimitXyz_mm.Min.X = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void StrokeMinYTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                if (double.TryParse(StrokeMinYTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        // Only the Y coordinate of Min is written; the other five stroke values
                        // stay as they were.
                        NcEnv.StrokeLimitXyz_mm.Min.Y = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void StrokeMinZTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                if (double.TryParse(StrokeMinZTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.StrokeLimitXyz_mm.Min.Z = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void StrokeMaxXTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                if (double.TryParse(StrokeMaxXTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.StrokeLimitXyz_mm.Max.X = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void StrokeMaxYTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                if (double.TryParse(StrokeMaxYTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.StrokeLimitXyz_mm.Max.Y = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void StrokeMaxZTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                
                if (double.TryParse(StrokeMaxZTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        NcEnv.StrokeLimitXyz_mm.Max.Z = value;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        /// <summary>
        /// Shared Click handler for all three axis check boxes. Unlike the text handlers it has no
        /// _isFilling check, because setting IsChecked in code does not raise Click.
        /// </summary>
        private void AxisEnabledCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NcEnv == null) return;

                // -1 marks a sender that is none of the three boxes; in that case nothing is
                // reset.
                int axis = -1;
                if (sender == AxisEnabledACheckBox) axis = 0;
                else if (sender == AxisEnabledBCheckBox) axis = 1;
                else if (sender == AxisEnabledCCheckBox) axis = 2;

                if (axis >= 0)
                {
                    // 건드리지 않은 현재 축 설정을 다시 읽어서 체크 상태 복구
                    switch (axis)
                    {
                        case 0:
                            // The click has already toggled the box, and assigning NcEnv's axis
                            // flag puts it back, so axis presence cannot be changed from this
                            // panel. The rotary boxes then follow the restored state.
                            AxisEnabledACheckBox.IsChecked = NcEnv.IsAxisAExisted;
                            break;
                        case 1:
                            AxisEnabledBCheckBox.IsChecked = NcEnv.IsAxisBExisted;
                            break;
                        case 2:
                            AxisEnabledCCheckBox.IsChecked = NcEnv.IsAxisCExisted;
                            break;
                    }
                    
                    // 회전축 컨트롤 상태 업데이트
                    UpdateRotaryControlStates();
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        // 회전축 Min/Max/MaxSpeed TextChanged 이벤트 핸들러들
        private void RotaryMinATextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                // All nine rotary handlers pass a fixed axis index to the shared setters, which do
                // the degree or RPM conversion inside the runner lambda.
                if (double.TryParse(RotaryMinATextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        // SetRotaryMinDegrees checks NcEnv again when the lambda runs and does
                        // nothing if it has become null by then.
                        SetRotaryMinDegrees(0, value); // A축 = 인덱스 0
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMinBTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMinBTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        SetRotaryMinDegrees(1, value); // B축 = 인덱스 1
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMinCTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMinCTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        SetRotaryMinDegrees(2, value); // C축 = 인덱스 2
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMaxATextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMaxATextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        // Degrees typed here are stored as radians in member 1; for example, 180
                        // becomes π.
                        SetRotaryMaxDegrees(0, value); // A축 = 인덱스 0
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMaxBTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMaxBTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        SetRotaryMaxDegrees(1, value); // B축 = 인덱스 1
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMaxCTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMaxCTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        SetRotaryMaxDegrees(2, value); // C축 = 인덱스 2
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMaxSpeedATextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMaxSpeedATextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        // RPM typed here is stored as rad/s; for example, 3000 RPM becomes 100π ≈
                        // 314.16 rad/s.
                        SetRotaryMaxRpm(0, value); // A축 = 인덱스 0
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMaxSpeedBTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                if (double.TryParse(RotaryMaxSpeedBTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        SetRotaryMaxRpm(1, value); // B축 = 인덱스 1
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ShowException(this);
            }
        }

        private void RotaryMaxSpeedCTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NcEnv == null || _isFilling) return;
                // This handler does not check IsAxisExisted. Edits reach it only through the box,
                // which UpdateRotaryControlStates disables while the C check box is unchecked.
                if (double.TryParse(RotaryMaxSpeedCTextBox.Text, out double value))
                {
                    _looseRunner.TryRun(ct =>  {
                        SetRotaryMaxRpm(2, value); // C축 = 인덱스 2
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or from the runner call are shown with this panel
                // instead of escaping the event handler.
                ex.ShowException(this);
            }
        }
    }
}
