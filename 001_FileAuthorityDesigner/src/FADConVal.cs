/*
 * Holds the application's persisted settings and loads and saves them as an XML file named
 * FADConfig.xml, with CONFIG as its root element. ReadConfig builds a default instance and
 * replaces it with the deserialized file only when that file exists, so the field initializers
 * supply the defaults for anything the file lacks. WriteConfig serializes an instance back to the
 * same file name, replacing what was there. The parameterless overloads use the folder in the
 * static _filepath, while the others take the folder from the caller. Separately,
 * Init_Culture_For_Compatibility fills the static dicLang table, which maps language codes to
 * culture names.
 */
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Sec;
using MultiCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// XmlSerializer maps each public read/write instance property below to a child element of
    /// CONFIG. Private backing fields and static members such as dicLang, _filepath and _filename
    /// are not written.
    /// </summary>
    [XmlRoot("CONFIG")]
    public class FADConVal
    {
        /// <summary>
        /// Default folder for the parameterless ReadConfig and WriteConfig overloads. It is static,
        /// so it is shared by all instances and never serialized.
        /// </summary>
        static private string _filepath = AppFolder.ExeFolder;
        /// <summary>
        /// Fixed file name, combined with the chosen folder by both reading and writing, so both
        /// always address the same file within a folder.
        /// </summary>
        static private string _filename = "FADConfig.xml";

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create the instance it
        /// fills. The field initializers below therefore run first and give each setting its
        /// default whenever its element is absent from the file.
        /// </summary>
        public FADConVal ()
        {
        }

        /// <summary>
        /// Reads from the default folder in _filepath.
        /// </summary>
        public static FADConVal ReadConfig ()
        {
            return ReadConfig (_filepath);
        }
        public static FADConVal ReadConfig (string strFolder)
        {
            FADConVal tmpFADConVal = new FADConVal ();
            // Path.Combine runs before the try block, so a null folder throws
            // ArgumentNullException directly instead of the wrapped exception below.
            var FADConfigPath = Path.Combine (strFolder, _filename);
            try
            {
                // A missing file is not an error: the caller gets the all-defaults instance
                // created above, never null.
                if (File.Exists (FADConfigPath) == true)
                {

                    XmlSerializer xser = new XmlSerializer (typeof (FADConVal));
                    using (StreamReader wr = new StreamReader (FADConfigPath)) {
                        // Replaces the default instance wholesale. Values missing from the file
                        // come from the fresh instance XmlSerializer constructs, so a file lacking
                        // NumericUpDownOutputTreeLevel loads it as 9999.
                        tmpFADConVal = xser.Deserialize (wr) as FADConVal;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the try, such as malformed XML raising
                // InvalidOperationException, surfaces as a plain Exception. Its message is the
                // localized CLS_GCV_ERR_RD resource string, and the cause is kept as the inner
                // exception.
                throw new Exception (MultiCommon.CultureControl.GetResString("CLS_GCV_ERR_RD"), ex);
            }
            return tmpFADConVal;
        }

        /// <summary>
        /// Writes to the default folder in _filepath.
        /// </summary>
        public static void WriteConfig (FADConVal conval)
        {
            WriteConfig(conval, _filepath);
        }
        /// <summary>
        /// Unlike ReadConfig, this does not wrap errors, so IO and serialization exceptions reach
        /// the caller unchanged. A StreamWriter opened with only a path overwrites any existing
        /// file and writes UTF-8.
        /// </summary>
        public static void WriteConfig (FADConVal conval , string strFolder)
        {
            var FADConfigPath = Path.Combine(strFolder, _filename);
            XmlSerializer xser = new XmlSerializer (typeof (FADConVal));
            // ファイル名指定
            using (StreamWriter wr = new StreamWriter(FADConfigPath))
            {
                // Properties still at their defaults are written too, so a saved false for a flag
                // that defaults to true survives the next ReadConfig. The exception is a null
                // string, which XmlSerializer omits.
                xser.Serialize (wr , conval);
            }
        }


        /// <summary>
        /// 言語コードとカルチャ名の対応表を作成する
        /// </summary>
        public static void Init_Culture_For_Compatibility ()
        {

            // Dictionary.Add throws ArgumentException on an existing key. Because dicLang is
            // static and never cleared, this method may run only once per process.
            dicLang.Add (1033 , "en");
            dicLang.Add (1041 , "ja");
            dicLang.Add (0 , null);

            // Each language in FADLanguages.All gets a key with a null culture name. The
            // ContainsKey check skips codes already present, so an Lcid of 1033, 1041, 0 or a
            // repeated one keeps its first entry instead of throwing.
            foreach (var item in FADLanguages.All) {
                
                if (dicLang.ContainsKey (item.Lcid) == false)
                {
                    dicLang.Add (item.Lcid , null);
                }
            }

        }



        /// <summary>
        /// Backing value for SRCKEY, true by default.
        /// </summary>
        private bool _srckey = true;
        /// <summary>
        /// Shared by all instances and skipped by XmlSerializer because it is static. It stays
        /// empty until Init_Culture_For_Compatibility fills it, and every key except 1033 and 1041
        /// maps to null.
        /// </summary>
        public static Dictionary<int , string> dicLang = new Dictionary<int , string> ();




        /// <summary>
        /// デバック情報を表示するか
        /// </summary>
        public bool DEBUG{ get ; set; }

        /// <summary>
        /// 言語
        /// </summary>
        public int LICD{ get ; set; }

        /// <summary>
        /// 高さ
        /// </summary>
        public int HEIGHT{ get ; set; }

        /// <summary>
        /// 幅
        /// </summary>
        public int WIDTH{ get ; set; }

        /// <summary>
        /// X and Y are auto-properties, like DEBUG, LICD, HEIGHT, WIDTH and STATE, so each loads as
        /// 0 or false when the file has no element for it.
        /// </summary>
        public int X{ get ; set; }

        public int Y{ get ; set; }

        /// <summary>
        /// ステート(最大化とか）
        /// </summary>
        public int STATE{ get ; set; }

        /// <summary>
        /// リストを登ってきた時に登録キーをソースにするか
        /// </summary>
        public bool SRCKEY
        {
            get
            {
                return _srckey;
            }
            set
            {
                _srckey = value;
            }
        }


        /// <summary>
        /// アイコンを色できれいに（重いかも）
        /// </summary>
        public bool COLORICON{ get ; set; }

        /// <summary>
        /// No initializer, so FETCHDIR defaults to false.
        /// </summary>
        private bool _fetchdir;
        /// <summary>
        /// 取得用フォルダーを使用してアイコンを色つけ
        /// </summary>
        public bool FETCHDIR
        {
            get
            {
                return _fetchdir;
            }
            set
            {
                _fetchdir = value;
            }
        }
        bool _checkBoxOutputFile = true;
        public bool CheckBoxOutputFile
        {
            get
            {
                return _checkBoxOutputFile;
            }
            set
            {
                _checkBoxOutputFile = value;
            }
        }

        bool _checkBoxOutputTree = true;
        public bool CheckBoxOutputTree
        {
            get
            {
                return _checkBoxOutputTree;
            }
            set
            {
                _checkBoxOutputTree = value;
            }
        }


        bool _checkBoxOutputTimeStamp = true;
        public bool CheckBoxOutputTimeStamp
        {
            get
            {
                return _checkBoxOutputTimeStamp;
            }
            set
            {
                _checkBoxOutputTimeStamp = value;
            }
        }

        bool _checkBoxOutputSize = true;
        public bool CheckBoxOutputSize
        {
            get
            {
                return _checkBoxOutputSize;
            }
            set
            {
                _checkBoxOutputSize = value;
            }
        }

        /// <summary>
        /// Default tree depth used when the file has no value for it.
        /// </summary>
        int _numericUpDownOutputTreeLevel = 9999;
        public int NumericUpDownOutputTreeLevel
        {
            get
            {
                return _numericUpDownOutputTreeLevel;
            }
            set
            {
                _numericUpDownOutputTreeLevel = value;
            }
        }

        bool _checkBoxOutputAutholity = true;
        public bool CheckBoxOutputAutholity
        {
            get
            {
                return _checkBoxOutputAutholity;
            }
            set
            {
                _checkBoxOutputAutholity = value;
            }
        }

        bool _checkBoxOutputShareFolder = true;
        public bool CheckBoxOutputShareFolder
        {
            get
            {
                return _checkBoxOutputShareFolder;
            }
            set
            {
                _checkBoxOutputShareFolder = value;
            }
        }

        bool _checkBoxOutputAutholitySort = true;
        public bool CheckBoxOutputAutholitySort
        {
            get
            {
                return _checkBoxOutputAutholitySort;
            }
            set
            {
                _checkBoxOutputAutholitySort = value;
            }
        }

        bool _checkBoxOutputUserMatrix = true;
        public bool CheckBoxOutputUserMatrix
        {
            get
            {
                return _checkBoxOutputUserMatrix;
            }
            set
            {
                _checkBoxOutputUserMatrix = value;
            }
        }

        /// <summary>
        /// The reverse-lookup options default to false, while most output options above default to
        /// true.
        /// </summary>
        bool _checkBoxOutputReverseLookup = false;
        public bool CheckBoxOutputReverseLookup
        {
            get
            {
                return _checkBoxOutputReverseLookup;
            }
            set
            {
                _checkBoxOutputReverseLookup = value;
            }
        }
        bool _checkBoxOutputReverseLookupInherited = false;
        public bool CheckBoxOutputReverseLookupInherited
        {
            get
            {
                return _checkBoxOutputReverseLookupInherited;
            }
            set
            {
                _checkBoxOutputReverseLookupInherited = value;
            }
        }

        bool _checkBoxOutputOmitInherited = false;
        public bool CheckBoxOutputOmitInherited
        {
            get
            {
                return _checkBoxOutputOmitInherited;
            }
            set
            {
                _checkBoxOutputOmitInherited = value;
            }
        }

        /// <summary>
        /// Password output stays off unless the file or a caller sets it.
        /// </summary>
        bool _checkBoxOutputPassword = false;
        public bool CheckBoxOutputPassword
        {
            get
            {
                return _checkBoxOutputPassword;
            }
            set
            {
                _checkBoxOutputPassword = value;
            }
        }

        bool _checkBoxOutputExplorerOrder = true;
        public bool CheckBoxOutputExplorerOrder
        {
            get
            {
                return _checkBoxOutputExplorerOrder;
            }
            set
            {
                _checkBoxOutputExplorerOrder = value;
            }
        }

        bool _checkBoxOutputHidden = true;
        public bool CheckBoxOutputHidden
        {
            get
            {
                return _checkBoxOutputHidden;
            }
            set
            {
                _checkBoxOutputHidden = value;
            }
        }


        bool _checkBoxOutputExplorerSheet = false;
        public bool CheckBoxOutputExplorerSheet
        {
            get
            {
                return _checkBoxOutputExplorerSheet;
            }
            set
            {
                _checkBoxOutputExplorerSheet = value;
            }
        }
        bool _checkBoxOutputExplorerNames = false;
        public bool CheckBoxOutputExplorerNames
        {
            get
            {
                return _checkBoxOutputExplorerNames;
            }
            set
            {
                _checkBoxOutputExplorerNames = value;
            }
        }

        /// <summary>
        /// Defaults to 2 when the file has no value for it.
        /// </summary>
        int _numericUpDownOutputKeepLevel = 2;
        public int NumericUpDownOutputKeepLevel
        {
            get
            {
                return _numericUpDownOutputKeepLevel;
            }
            set
            {
                _numericUpDownOutputKeepLevel = value;
            }
        }
        /// <summary>
        /// No initializer, so a file without this element loads it as 0.
        /// </summary>
        double _commitItemsPerSecond;
        /// <summary>
        /// 1秒あたりの処理件数。0は従来通り一括処理。
        /// </summary>
        public double CommitItemsPerSecond
        {
            get { return _commitItemsPerSecond; }
            set { _commitItemsPerSecond = value; }
        }

        private bool _logEnabled = true;
        public bool LogEnabled
        {
            get
            {
                return _logEnabled;
            }
            set
            {
                _logEnabled = value;
            }
        }

        /// <summary>
        /// LogMask defaults to false, while LogEnabled above defaults to true.
        /// </summary>
        bool _logMask = false;
        public bool LogMask
        {
            get
            {
                return _logMask;
            }
            set
            {
                _logMask = value;
            }
        }




        /// <summary>
        /// オーナー設定のときにどうするか
        /// </summary>
        public bool OwnerSettingDisplay
        {
            get
            {
                return _OwnerSettingDisplay;
            }
            set
            {
                _OwnerSettingDisplay = value;
            }
        }
        /// <summary>
        /// This field is declared after its property, which has no effect: the initializer still
        /// runs during construction, so OwnerSettingDisplay defaults to true.
        /// </summary>
        private bool _OwnerSettingDisplay = true;


        public bool Evnetlog
        {
            get
            {
                return _Evnetlog;
            }
            set
            {
                _Evnetlog = value;
            }
        }
        /// <summary>
        /// Both Evnetlog flags default to true through their backing fields.
        /// </summary>
        bool _Evnetlog = true;

        public bool EvnetlogText
        {
            get
            {
                return _EvnetlogText;
            }
            set
            {
                _EvnetlogText = value;
            }
        }
        bool _EvnetlogText = true;



        /// <summary>
        /// No initializer, so CLRRMV defaults to false.
        /// </summary>
        bool _clrrmv;
        public bool CLRRMV
        {
            get
            {
                return _clrrmv;
            }
            set
            {
                _clrrmv = value;
            }
        }


        bool _autholityDetail = false;
        public bool AutholityDetail
        {
            get
            {
                return _autholityDetail;
            }
            set
            {
                _autholityDetail = value;
            }
        }




        /// <summary>
        /// DGVCOLS, SHDGVCOLS and PNLDIS start null. XmlSerializer writes no element for a null
        /// string, so they stay null across a save and reload until something sets them.
        /// </summary>
        string _dgvcols;
        public string DGVCOLS
        {
            get
            {
                return _dgvcols;
            }
            set
            {
                _dgvcols = value;
            }
        }


        /// <summary>
        /// Defaults to 1 when the file has no value for it.
        /// </summary>
        int _ownnum = 1;
        public int OWNNUM
        {
            get
            {
                return _ownnum;
            }
            set
            {
                _ownnum = value;
            }
        }

        string _shdgvcols;
        public string SHDGVCOLS
        {
            get
            {
                return _shdgvcols;
            }
            set
            {
                _shdgvcols = value;
            }
        }

        string _pnldis;
        public string PNLDIS
        {
            get
            {
                return _pnldis;
            }
            set
            {
                _pnldis = value;
            }
        }



        /// <summary>
        /// Starts as an empty list, so a file without UNC entries still yields an empty list rather
        /// than null.
        /// </summary>
        List<string> _unc = new List<string> ();

        public List<string> UNC
        {
            get
            {
                return _unc;
            }
            set
            {
                _unc = value;
            }
        }

        /// <summary>
        /// Uses the same empty-list default as UNC. Its LdapPasswordEntry items are written by
        /// WriteConfig along with every other public property.
        /// </summary>
        List<LdapPasswordEntry> _LDAPPasswords = new List<LdapPasswordEntry>();
        public List<LdapPasswordEntry> LDAPPasswords
        {
            get { return _LDAPPasswords; }
            set { _LDAPPasswords = value; }
        }


        /// <summary>
        /// 過去の出力内容取っておくか。指定は世代数。
        /// </summary>
        int _OutputHistoryKeep = 12;
        /// <summary>
        /// Defaults to 12 through the field above when the file has no value for it.
        /// </summary>
        public int OutputHistoryKeep
        {
            get
            {
                return _OutputHistoryKeep;
            }
            set
            {
                _OutputHistoryKeep = value;
            }
        }

        /// <summary>
        /// Initialized to an empty string rather than null, so unlike DGVCOLS it is written as an
        /// empty element even when never set.
        /// </summary>
        string _OutputHistoryFolder = "";
        public string OutputHistoryFolder
        {
            get
            {
                return _OutputHistoryFolder;
            }
            set
            {
                _OutputHistoryFolder = value;
            }
        }
    }
}
