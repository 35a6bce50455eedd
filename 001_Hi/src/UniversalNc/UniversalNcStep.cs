/*
 * Holds one tool-path step for a machine of any equipment type: where it came from in a file, its
 * timing, tool, spindle and feed values, its milling geometry, force and physics briefs, and a
 * dictionary of other named numbers. SetByRowDictionary fills it from a row of strings, such as a
 * CSV row. Known keys go into typed properties and are removed from a working copy of the row; the
 * two briefs then read that copy, and every entry still left becomes FlexDictionary.
 * GetCsvDictionary builds a row in the other direction, while GetQuantityByKey and GetAxisPos read
 * single values back and give NaN when nothing matches.
 */
using Hi.Common.CsvUtils;
using Hi.Common.FileLines;
using Hi.Coloring;
using Hi.Geom;
using Hi.Milling;
using Hi.MillingForces;
using Hi.NcStepUtils;
using Hi.Numerical;
using Hi.Physics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hi.UniversalNc
{
    /// <summary>
    /// 任意の設備型式の機械の工具経路の移動指令関数間の情報を保持するクラス．
    /// 工具経路の一指令関数列（主に直線補間セグメント．他に四分円補間セグメント，ポーズセグメント）に対応する．
    /// 任意の設備の工具経路情報を柔軟な辞書形式で保持する．
    /// 例) G90 G01 X200 Y-120 Z45 F2E3;
    /// </summary>
    public class UniversalNcStep :
        INcStep0, IGetNcStep,
        IGetFeedrate, IGetSpindleSpeed, IGetCsvDictionary, IFileLineIndex, IGetFileLineIndex, IFileLine,
        IColorGuideProperty, Hi.Common.IGetQuantityByKey,
        IMillingForceAccessor, IGetMillingForce,
        IMillingGeomBriefAccessor, IGetMillingGeomBrief,
        ISuccessivePhysicsBriefAccessor, IFlexDictionaryHost<double>
    {
        public Hi.Coloring.IColorGuide ColorGuide { get; set; }

        #region フィールド
        /// <summary>
        /// セグメント情報の添字
        /// </summary>
        int stepIndex;

        public int StepIndex { get => stepIndex; set => stepIndex = value; }

        /// <summary>
        /// 認知的プロパティ
        /// </summary>
        Dictionary<string, double> cognitiveProperties;

        /// <summary>
        /// Returns the stored dictionary itself, not a copy. It stays null until this setter or
        /// SetByRowDictionary assigns it, so each reader in this class checks for null first.
        /// </summary>
        public Dictionary<string, double> FlexDictionary { get => cognitiveProperties; set => cognitiveProperties = value; }
        #endregion

        #region ファイル行番号プロパティ
        /// <summary>
        /// 認知的プロパティ辞書のスクリプトファイルの添字（0開始）
        /// </summary>
        public int FileIndex { get; set; }

        public string FilePath { get; set; }

        public string Line { get; set; }

        /// <summary>
        /// 認知的プロパティ辞書のスクリプトファイルの行の添字（0開始）
        /// </summary>
        public int LineIndex { get; set; }

        /// <summary>
        /// A 1-based view over FileIndex with no storage of its own. For example, setting FileNo =
        /// 3 stores FileIndex = 2.
        /// </summary>
        public int FileNo
        {
            get => FileIndex + 1;
            set
            {
                FileIndex = value - 1;
            }
        }

        /// <summary>
        /// A 1-based view over LineIndex: setting LineNo = 10 stores LineIndex = 9.
        /// </summary>
        public int LineNo
        {
            get => LineIndex + 1;
            set
            {
                LineIndex = value - 1;
            }
        }
        #endregion

        #region WorkTimeプロパティ
        public System.TimeSpan WorkTime { get; set; }

        /// <summary>
        /// 工作時間系列.
        /// </summary>
        double stepDuration_s = Double.NaN;
        /// <summary>
        /// Starts as NaN, so a step whose duration was never set can be told apart from a step with
        /// a duration of zero.
        /// </summary>
        public double StepDuration_s { get => stepDuration_s; set => stepDuration_s = value; }
        #endregion

        int toolId;
        /// <summary>
        /// Filled by SetByRowDictionary from the ToolNo key, or from TOOL_NO when ToolNo is absent.
        /// </summary>
        public int ToolId { get => toolId; set => toolId = value; }

        #region 主軸回転プロパティ
        public SpindleDirection SpindleDirection { get; set; }

        /// <summary>
        /// 送り速度 [mm/s]
        /// </summary>
        double feedrate_mmds;
        /// <summary>
        /// 送り速度 [mm/s]
        /// </summary>
        public double Feedrate_mmds { get => feedrate_mmds; set => feedrate_mmds = value; }

        /// <summary>
        /// 送り速度 [mm/min]
        /// </summary>
        public double Feedrate_mmdmin
        {
            // Only the mm/s value is stored. This property converts on every get and set through
            // MathUtil.
            get => MathUtil.Convert_mmds_To_mmdmin(Feedrate_mmds);

            set { Feedrate_mmds = MathUtil.Convert_mmdmin_To_mmds(value); }
        }

        /// <summary>
        /// 主軸速度 [rad/s]
        /// </summary>
        double spindleSpeed_radds;
        /// <summary>
        /// 主軸速度 [rad/s]
        /// </summary>
        public double SpindleSpeed_radds { get => spindleSpeed_radds; set => spindleSpeed_radds = value; }

        /// <summary>
        /// 主軸速度 [rpm]
        /// </summary>
        public double SpindleSpeed_rpm
        {
            // Only the rad/s value is stored. The rpm form is converted through MathUtil each time
            // it is read or written.
            get => MathUtil.Convert_radds_To_rpm(SpindleSpeed_radds);

            set
            {
                SpindleSpeed_radds = MathUtil.Convert_rpm_To_radds(value);
            }
        }
        #endregion

        #region オートプロパティ
        public MillingGeomBrief MillingGeomBrief { get; set; }

        public MillingForce MillingForce { get; set; }

        public SeqPhysicsBrief SeqPhysicsBrief { get; set; }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Leaves FlexDictionary and all three briefs null. SetByRowDictionary creates
        /// MillingGeomBrief and SeqPhysicsBrief when they are missing, but it never creates
        /// MillingForce.
        /// </summary>
        public UniversalNcStep()
        {
        }
        #endregion

        #region メソッド
        public INcStep0 GetNcStep()
        {
            return this;
        }

        public FileLineIndex GetFileLineIndex()
        {
            // Builds a new FileLineIndex from this step's current values on each call.
            return new FileLineIndex(this);
        }

        /// <summary>
        /// 認知的プロパティ辞書の軸座標項目を取得する．
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public double GetAxisPos(string key)
        {
            // Lookups run in a fixed order and the first hit wins. For key "X" the order is
            // AXIS+"X", then AXIS+"X"+ANGLE (passed through MathUtil.ToRad), then plain "X", then
            // "X"+ANGLE (also through ToRad). A stored plain value therefore hides an angle entry
            // under the same key.
            if (FlexDictionary == null) return Double.NaN;
            
            if (FlexDictionary.TryGetValue(Geom.XmlKeys.AXIS + key, out double value))
                return value;
            else if (FlexDictionary.TryGetValue(Geom.XmlKeys.AXIS + key + Geom.XmlKeys.ANGLE, out double angle))
                return MathUtil.ToRad(angle);

            else if (FlexDictionary.TryGetValue(key, out value))
                return value;
            else if (FlexDictionary.TryGetValue(key + Geom.XmlKeys.ANGLE, out angle))
                return MathUtil.ToRad(angle);

            else
                return Double.NaN;
        }

        /// <summary>
        /// 送り速度[mm/s]を取得する．
        /// </summary>
        /// <returns></returns>
        public double GetFeedrate_mmds()
        {
            return Feedrate_mmds;
        }

        /// <summary>
        /// 主軸速度[rad/s]を取得する．
        /// </summary>
        /// <returns></returns>
        public double GetSpindleSpeed_radds()
        {
            return SpindleSpeed_radds;
        }

        public SpindleDirection GetSpindleDirection()
        {
            return SpindleDirection;
        }

        /// <summary>
        /// General items come first. Any FlexDictionary entry with the same key then overwrites
        /// them. XmlConvert writes numbers without regard to culture.
        /// </summary>
        public Dictionary<string, string> GetCsvDictionary()
        {
            // 一般的な項目
            var dic = NcStepUtil.GetGeneralCsvDictionary(this);

            // CognitiveProperties
            if (FlexDictionary != null)
                foreach (var entry in FlexDictionary)
                    dic[entry.Key] = System.Xml.XmlConvert.ToString(entry.Value);

            return dic;
        }

        public void SetByRowDictionary(Dictionary<string, string> src)
        {
            // Drops entries whose value equals the NULL marker and copies the rest into a new
            // dictionary. All later removals act on this copy, so the caller's src is never
            // changed.
            var dic = src.Where(d => d.Value != Geom.XmlKeys.NULL).ToDictionary(d => d.Key, d => d.Value);
            #region ファイル・行番号
            // Each recognised key is removed once it has been read, so it is not read again by the
            // briefs and does not end up in FlexDictionary.
            if (dic.ContainsKey(XmlKeys.StepIndex))
            {
                StepIndex = System.Xml.XmlConvert.ToInt32(dic[XmlKeys.StepIndex]);
                dic.Remove(XmlKeys.StepIndex);
            }

            if (dic.ContainsKey(XmlKeys.FILE_PATH))
            {
                FilePath = dic[XmlKeys.FILE_PATH];
                dic.Remove(XmlKeys.FILE_PATH);
            }

            if (dic.ContainsKey(XmlKeys.LINE))
            {
                Line = dic[XmlKeys.LINE];
                dic.Remove(XmlKeys.LINE);
            }

            // Only the first key found in the order FILE_NO, FILE_INDEX, fileIndex is read and
            // removed. If a row carries both FILE_NO=3 and FILE_INDEX, FileIndex becomes 2 and
            // FILE_INDEX stays behind, later landing in FlexDictionary.
            if (dic.ContainsKey(XmlKeys.FILE_NO))
            {
                FileNo = System.Xml.XmlConvert.ToInt32(dic[XmlKeys.FILE_NO]);
                dic.Remove(XmlKeys.FILE_NO);
            }
            else if (dic.ContainsKey(XmlKeys.FILE_INDEX))
            {
                FileIndex = System.Xml.XmlConvert.ToInt32(dic[XmlKeys.FILE_INDEX]);
                dic.Remove(XmlKeys.FILE_INDEX);
            }
            else if (dic.TryGetValue(XmlKeys.fileIndex, out string _fileIndex))
            {
                FileIndex = System.Xml.XmlConvert.ToInt32(_fileIndex);
                dic.Remove(XmlKeys.fileIndex);
            }

            // Uses the same order as the file keys: LINE_NO, then LINE_INDEX, then lineIndex. Any
            // key that is not chosen stays in the row.
            if (dic.ContainsKey(XmlKeys.LINE_NO))
            {
                LineNo = System.Xml.XmlConvert.ToInt32(dic[XmlKeys.LINE_NO]);
                dic.Remove(XmlKeys.LINE_NO);
            }
            else if (dic.ContainsKey(XmlKeys.LINE_INDEX))
            {
                LineIndex = System.Xml.XmlConvert.ToInt32(dic[XmlKeys.LINE_INDEX]);
                dic.Remove(XmlKeys.LINE_INDEX);
            }
            else if (dic.TryGetValue(XmlKeys.lineIndex, out string _lineIndex))
            {
                LineIndex = System.Xml.XmlConvert.ToInt32(_lineIndex);
                dic.Remove(XmlKeys.lineIndex);
            }
            #endregion

            #region NCプログラムの指令に基づく線分集合

            #region 工作時刻
            if (dic.ContainsKey(XmlKeys.WorkTime))
            {
                // The value is read as seconds and turned into TimeSpan ticks of 100 ns each. The
                // cast truncates, so 1.5 s becomes 15,000,000 ticks.
                WorkTime = new TimeSpan((long)(System.Xml.XmlConvert.ToDouble(dic[XmlKeys.WorkTime]) * 1e7));
                dic.Remove(XmlKeys.WorkTime);
            }
            #endregion

            #region 工作時間系列
            if (dic.ContainsKey(XmlKeys.STEP_DURATION_S))
            {
                StepDuration_s = System.Xml.XmlConvert.ToDouble(dic[XmlKeys.STEP_DURATION_S]);
                dic.Remove(XmlKeys.STEP_DURATION_S);
            }
            #endregion

            #region 工具
            if (dic.TryGetValue(XmlKeys.ToolNo, out string _toolNo))
            {
                ToolId = System.Xml.XmlConvert.ToInt32(_toolNo);
                dic.Remove(XmlKeys.ToolNo);
            }
            else if (dic.TryGetValue(XmlKeys.TOOL_NO, out string _TOOL_NO))
            {
                ToolId = System.Xml.XmlConvert.ToInt32(_TOOL_NO);
                dic.Remove(XmlKeys.TOOL_NO);
            }
            #endregion

            #region 主軸
            if (dic.ContainsKey(XmlKeys.SpindleDirection))
            {
                // If the text is not a valid SpindleDirection, the current value is kept. The key
                // is still removed either way.
                if (Enum.TryParse(dic[XmlKeys.SpindleDirection], out SpindleDirection sp))
                {
                    SpindleDirection = sp;
                }
                dic.Remove(XmlKeys.SpindleDirection);
            }
            #endregion

            #region 送り速度
            // The value is read in mm/min and stored as mm/s through the Feedrate_mmdmin setter.
            if (dic.ContainsKey(XmlKeys.Feedrate_mmdmin))
            {
                Feedrate_mmdmin = System.Xml.XmlConvert.ToDouble(dic[XmlKeys.Feedrate_mmdmin]);
                dic.Remove(XmlKeys.Feedrate_mmdmin);
            }
            else if (dic.TryGetValue(XmlKeys.feedrate_mmdmin, out string _feedrate_mmdmin))
            {
                Feedrate_mmdmin = System.Xml.XmlConvert.ToDouble(_feedrate_mmdmin);
                dic.Remove(XmlKeys.feedrate_mmdmin);
            }
            #endregion

            #region 主軸速度
            // The value is read in rpm and stored as rad/s through the SpindleSpeed_rpm setter.
            if (dic.TryGetValue(XmlKeys.SpindleSpeed_rpm, out string _sp_rpm))
            {
                SpindleSpeed_rpm = System.Xml.XmlConvert.ToDouble(_sp_rpm);
                dic.Remove(XmlKeys.SpindleSpeed_rpm);
            }
            else if (dic.TryGetValue(XmlKeys.spindleSpeed_rpm, out string _spindleSpeed_rpm))
            {
                SpindleSpeed_rpm = System.Xml.XmlConvert.ToDouble(_spindleSpeed_rpm);
                dic.Remove(XmlKeys.spindleSpeed_rpm);
            }
            #endregion

            #endregion

            // Existing briefs are reused and only missing ones are created, so calling this method
            // again updates the same objects. A new SeqPhysicsBrief starts with both of its
            // temperatures at 25 °C, converted to kelvin.
            if (MillingGeomBrief == null) MillingGeomBrief = new MillingGeomBrief();
            MillingGeomBrief.SetByCsvDictionary(dic, true);
            if (SeqPhysicsBrief == null) SeqPhysicsBrief = new SeqPhysicsBrief(TemperatureUtil.CtoK(25), TemperatureUtil.CtoK(25));
            SeqPhysicsBrief.SetByCsvDictionary(dic, true);

            #region フレキシブルな認知的プロパティ: FlexDictionary 残りを数値に変換
            // Every entry still left becomes FlexDictionary, which replaces the whole previous
            // dictionary. A value that is not a number becomes NaN instead of throwing, so a
            // single text column does not stop the row from loading.
            FlexDictionary = new (dic.ToDictionary(_ => _.Key, _ =>
            {
                try
                {
                    return System.Xml.XmlConvert.ToDouble(_.Value);
                }
                catch (System.FormatException)
                {
                    return Double.NaN;
                }
            }));
            #endregion
        }

        /// <summary>
        /// 対応生データがなくとも算出できるデータをここに登録する
        /// ここに記述がない項目は FlexDictionary を探す．
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public double GetQuantityByKey(string key)
        {
            // General quantities take priority. FlexDictionary is only searched when the general
            // lookup returns NaN, so a flex entry that shares a name with a general quantity is
            // hidden whenever that quantity can be computed.
            double value = NcStepUtil.GetGeneralQuantityByKey(this, key);
            if (!Double.IsNaN(value)) return value;

            if (key != null && FlexDictionary != null && FlexDictionary.TryGetValue(key, out value))
                return value;

            return Double.NaN;
        }

        public override string ToString()
        {
            return $"StepIndex={StepIndex}, FilePath={FilePath}, LineIndex={LineIndex}";
        }

        public MillingGeomBrief GetMillingGeomBrief()
        {
            // Returns the stored reference, which may be null if SetByRowDictionary has not run
            // and nothing has assigned it.
            return MillingGeomBrief;
        }

        public MillingForce GetMillingForce()
        {
            // Returns the stored reference. Nothing in this class assigns MillingForce, so it is
            // null unless set from outside.
            return MillingForce;
        }
        #endregion
    }
}
