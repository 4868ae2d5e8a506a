/*
 * Computes one BDS item's price levels on every read, from its own 基準價, 進場價 or 極值 and a parameter
 * string on the parent strategy. Every level returns 0 when xStg is not a StgBDS. The
 * position-dependent levels also return 0 unless 狀態 is 作多 or 作空. Long and short levels mirror each
 * other, adding the offset on one side and subtracting it on the other.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace calbeTia
{
    public class StgItemBDS : StgItemBase
    {
        private decimal _基準價 = 0;
        private int _停損次數 = 0;
        private decimal _極值 = 0;

        [Browsable(false)]
        [JsonIgnore]
        public StgBDS stg { get { return xStg as StgBDS; } }

        public decimal 基準價
        {
            get { return _基準價; }
            set
            {
                if (_基準價 != value)
                {
                    _基準價 = value;
                }
            }
        }
        /// <summary>
        /// Entry triggers above and below 基準價, offset by the parent's 多進場 and 空進場 strings.
        /// </summary>
        public decimal 目標多 { get { return stg == null ? 0.0M : 基準價 + ClsUtil.PctOrPt(基準價, stg!.多進場); } }
        public decimal 目標空 { get { return stg == null ? 0.0M : 基準價 - ClsUtil.PctOrPt(基準價, stg!.空進場); } }

        public int 停損次數
        {
            get { return _停損次數; }
            set
            {
                if (_停損次數 != value)
                {
                    _停損次數 = value;
                }
            }
        }
        public decimal 停損價
        {
            get
            {
                if (stg == null)
                    return 0.0M;

                switch (狀態)
                {
                    case enum狀態.作多:
                        // The stop sits below entry when long and above it when short, offset by
                        // 停損比.
                        return 進場價 - ClsUtil.PctOrPtR(進場價, stg!.停損比);
                    case enum狀態.作空:
                        return 進場價 + ClsUtil.PctOrPtR(進場價, stg!.停損比);
                }
                return 0.0M;
            }
        }

        public decimal 極值
        {
            get { return _極值; }
            set
            {
                if (_極值 != value)
                {
                    _極值 = value;
                }
            }
        }
        public decimal 啟動移停價
        {
            get
            {
                if (stg == null)
                    return 0.0M;

                switch (狀態)
                {
                    case enum狀態.作多:
                        return 進場價 + ClsUtil.PctOrPtR(進場價, stg!.啟動移停比);
                    case enum狀態.作空:
                        return 進場價 - ClsUtil.PctOrPtR(進場價, stg!.啟動移停比);
                }
                return 0.0M;
            }
        }
        public decimal 移停拉回價
        {
            get
            {
                if (stg == null)
                    return 0.0M;
                // There is no trailing level until 極值 is nonzero; after that it pulls back from 極值
                // by 移停拉回比.
                if (極值 == 0)
                    return 0.0M;

                switch (狀態)
                {
                    case enum狀態.作多:
                        return 極值 - ClsUtil.PctOrPtR(極值, stg!.移停拉回比);
                    case enum狀態.作空:
                        return 極值 + ClsUtil.PctOrPtR(極值, stg!.移停拉回比);
                }
                return 0.0M;
            }
        }
        public decimal 直接停利價
        {
            get
            {
                if (stg == null)
                    return 0.0M;

                switch (狀態)
                {
                    case enum狀態.作多:
                        return 進場價 + ClsUtil.PctOrPtR(進場價, stg!.直接停利比);
                    case enum狀態.作空:
                        return 進場價 - ClsUtil.PctOrPtR(進場價, stg!.直接停利比);
                }
                return 0.0M;
            }
        }
    }
}
