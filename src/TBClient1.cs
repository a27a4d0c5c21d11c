/*
 * Wraps a cloud backup web service behind a COM-callable client. Callers set the four credential
 * properties, plus srcPath or dstPath where needed, and call operations that return true or false
 * and leave a Japanese message in errorMsg. Each operation fills parallel key and value arrays
 * through setParamCert, adds its own fields, and posts them under strURL through CommandNetFile,
 * GetEndDate, DownloadList, DownloadFile or UploadFile; each of these maps the server's short
 * reply codes to messages. savenetfile deflates and AES-encrypts the source into a .ang file
 * beside it, uploads it with its random password, then deletes it. getlistinfo caches the server's
 * file list in a field that restornetfile, deletenetfile, getlistcount and getliststruct index, so
 * it has to run before them.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace TBNetlib {
    /// <summary>
    /// Dispatch-only interface, so COM callers bind to these members by name at run time rather
    /// than through a vtable.
    /// </summary>
    [InterfaceType( ComInterfaceType.InterfaceIsIDispatch )]
    public interface ITBClient {
        bool getlistinfo();
        bool savenetfile();
        bool restornetfile( int nSeq );
        bool deletenetfile( int nSeq );
        int getlistcount();
        /// <summary>
        /// nSeq is a zero-based index into the list cached by getlistinfo, and nType picks the
        /// field, from 1 to 5; anything out of range yields an empty string.
        /// </summary>
        String getliststruct( int nSeq, int nType );
        bool regacount( string strComnisID );
        bool chgacPass( string strNewPass );
        String getenddate();

        /// <summary>
        /// The first four properties are the credentials every server call needs; srcPath is read
        /// by savenetfile, dstPath by restornetfile, and errorMsg holds the message of the most
        /// recent call that set it.
        /// </summary>
        String softcode{ set; get; }
        String productID{ set; get; }
        String serialNo{ set; get; }
        String accessPass{ set; get; }
        String srcPath{ set; get; }
        String dstPath{ set; get; }
        String errorMsg{ set; get; }
    }
    /// <summary>
    /// Keeps credentials, paths and the last downloaded list as plain instance fields with no
    /// locking, so the state is carried from one call to the next.
    /// </summary>
    public class TBClient1 : ITBClient {
        #region 定数
        /// <summary>
        /// Base address read once per process from TBNETLIB_URL, with a built-in fallback. Endpoint
        /// paths such as "cloudBackUp/list/" are appended directly, so the value needs a trailing
        /// slash.
        /// </summary>
        static readonly String strURL = Environment.GetEnvironmentVariable( "TBNETLIB_URL" ) ?? "https://api.cloudbackup.example/";
        /// <summary>
        /// The server answers with a bare code string, and the switch statements compare the whole
        /// response body against these values. "1" and "4" are matched by no case, so they fall to
        /// each switch's default branch.
        /// </summary>
        const string APIERR_SERVER		        = "0";	
        const string APIERR_NOERROR		        = "1";	
        const string APIERR_USER_CHECK		    = "2";	
        const string APIERR_NG_REG		        = "3";	
        const string APIERR_OK_REG		        = "4";	
        const string APIERR_PASSWORD            = "5";	
        const string APIERR_OVER_DATE		    = "6";	
        const string APIERR_NO_REG		        = "7";	
        const string APIERR_UPLOADFILE          = "8";
        const string ERR_NO_REG		            = "100";
        const string ERR_NETWORK	            = "101";
																
        /// <summary>
        /// Messages paired with the codes above; an empty message is what the callers read as
        /// success.
        /// </summary>
        const string APIERRSTR_SERVER		    = "サーバーエラーが発生しました。";
        const string APIERRSTR_NOERROR		    = "";
        const string APIERRSTR_USER_CHECK	    = "ユーザー認証に失敗しました。";
        const string APIERRSTR_NG_REG		    = "すでにご利用登録されています。";
        const string APIERRSTR_OK_REG		    = "";
        const string APIERRSTR_PASSWORD		    = "アクセスキーに誤りがあります。";
        const string APIERRSTR_OVER_DATE	    = "有効期限切れのためTBクラウドサービスは使用できません。\n引き続きご利用いただくには再度TB保守サポート会員へのご入会が必要です。";
        const string APIERRSTR_NO_REG		    = "入力されたお客様番号と認証登録に使用したシリアルナンバーでTB保守サポート会員のご登録がありません。\nサポートまでお問い合わせください。";
        const string APIERRSTR_UPLOADFILE       = "ファイルのアップロードに失敗しました。";
        const string ERRSTR_NO_DATA             = "ユーザー情報に不足があります。";
        const string ERRSTR_NETWORK             = "通信エラーが発生しました。";
        /// <summary>
        /// 15 × 1024 × 1024 = 15,728,640 bytes, compared against the compressed and encrypted .ang
        /// file, not against the source file.
        /// </summary>
        const long   ANGMAXSIZE                 = 15 * 1024 * 1024;
        
        #endregion
        #region メンバー変数
        /// <summary>
        /// Null until getlistinfo runs, and replaced (possibly by null) on each getlistinfo call;
        /// the nSeq indexes of the public methods refer to this array's order.
        /// </summary>
        private SaveFile[] list;
        private string m_softcode;
        private string m_productID;
        private string m_serialNo;
        private string m_accessPass;
        private string m_srcPath;
        private string m_dstPath;
        private string m_errorMsg;
        #endregion
        #region コンストラクタ
        /// <summary>
        /// Strings start empty so that checkmenberIsBlack reports missing credentials until all
        /// four are set.
        /// </summary>
        public TBClient1() {
            list = null;
            m_softcode = "";
            m_productID = "";
            m_serialNo = "";
            m_accessPass = "";
            m_srcPath = "";
            m_dstPath = "";
            m_errorMsg = "";
        }
        #endregion

        #region プロパティ
        /// <summary>
        /// Plain pass-through properties with no validation; checks happen only when an operation
        /// runs.
        /// </summary>
        public String softcode {
            get { return m_softcode; }
            set { m_softcode = value; }
        }
        public String productID {
            get { return m_productID; }
            set { m_productID = value; }
        }
        public String serialNo {
            get { return m_serialNo; }
            set { m_serialNo = value; }
        }
        public String accessPass {
            get { return m_accessPass; }
            set { m_accessPass = value; }
        }
        public String srcPath {
            get { return m_srcPath; }
            set { m_srcPath = value; }
        }
        public String dstPath {
            get { return m_dstPath; }
            set { m_dstPath = value; }
        }
        public String errorMsg {
            get { return m_errorMsg; }
            set { m_errorMsg = value; }
        }
        #endregion

        #region メソッド

        //パラメターのチェック
        public bool checkmenberIsBlack() {
            // True when at least one of the four credentials equals the empty string; a value of
            // spaces counts as present.
            if( m_softcode == "" || m_productID == "" || m_serialNo == "" || m_accessPass == "" )
                return true;

            return false;
        }	
        //認証に必要なパラメター設定
        public void setParamCert( String[] keyList, String[] valList ) {
            // Fills slots 0 to 3 only, so callers must allocate arrays of at least four and put
            // their own fields from index 4 on, passing the total as keyCount.
            keyList[ 0 ] = "softCode";
            valList[ 0 ] = m_softcode;
            keyList[ 1 ] = "productID";
            valList[ 1 ] = m_productID;
            keyList[ 2 ] = "serialNo";
            valList[ 2 ] = m_serialNo;
            keyList[ 3 ] = "accessPass";
            valList[ 3 ] = m_accessPass;
        }
        
        //アカウント登録
        public bool regacount( string strComnisID ) {
            // The ID must be 5 to 8 characters inclusive: "1234" is rejected, "12345" and
            // "12345678" pass.
            if( checkmenberIsBlack() || strComnisID.Length < 5 || strComnisID.Length > 8 ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return false;
            }

            // Four credential fields plus the registration ID.
            int keyCount	    = 4 + 1;
            String[] keyList	= new String[ keyCount ];
            String[] valList    = new String[ keyCount ];

            setParamCert( keyList, valList );
            keyList[ 4 ]   = "comnisID";
            valList[ 4 ]   = strComnisID;

            // CommandNetFile returns "" unless the reply is a known error code or the request
            // throws, so "" here means the registration went through.
            m_errorMsg = CommandNetFile( strURL + "cloudBackUp/saveAccessPass/", keyList, valList, keyCount );
            if( m_errorMsg == "" )
                return true;
            return false;
        }
        //アカウント更新
        public bool chgacPass( string strNewPass ) {
            // Only an empty new key is rejected; no length rule applies, unlike regacount's ID.
            if( checkmenberIsBlack() || strNewPass == "" ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return false;
            }

            int keyCount	    = 4 + 1;
            String[] keyList    = new String[ keyCount ];
            String[] valList    = new String[ keyCount ];

            setParamCert( keyList, valList );
            keyList[ 4 ]   = "newAccessPass";
            valList[ 4 ]   = strNewPass;

            // Same success rule as regacount: an empty message from CommandNetFile means the key
            // was changed.
            m_errorMsg = CommandNetFile( strURL + "cloudBackUp/updateAccessPass/", keyList, valList, keyCount );
            if( m_errorMsg == "" )
                return true;
            return false;
        }
        //有効期限取得
        public String getenddate() {
            // Stays "" both when credentials are missing and when the server gives no date, so
            // callers tell the two apart through errorMsg.
            String strEndDate = "";
            if( checkmenberIsBlack() ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return strEndDate;
            }
            int keyCount	    = 4;
            String[] keyList    = new String[ keyCount ];
            String[] valList    = new String[ keyCount ];
            setParamCert( keyList, valList );
            // GetEndDate fills strEndDate only for a reply beginning with 'D', and returns the
            // error text, which becomes errorMsg.
            m_errorMsg = GetEndDate( ref strEndDate, strURL + "cloudBackUp/getEndDate/", keyList, valList, keyCount );
            return strEndDate;
        }
        // ネットに保存されているバックアップファイル一覧を取得する
        public bool getlistinfo() {
            if( checkmenberIsBlack() ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return false;
            }

            int keyCount	    = 4;
            String[] keyList    = new String[ keyCount ];
            String[] valList    = new String[ keyCount ];

            setParamCert( keyList, valList );
            // DownloadList writes its error into m_errorMsg through the ref parameter and returns
            // null on any failure, which also clears the previous cached list.
            list = DownloadList( ref m_errorMsg, strURL + "cloudBackUp/list/", keyList, valList, keyCount );

            // Both branches succeed: an empty array means the account has no stored backups, while
            // a null array is a failure.
            if( list != null ) {
                if( list.Length == 0 ) { // バックアップファイルがネットに保存されていない
                    return true;
                }
                else if( list.Length > 0 ) { // バックアップファイルがネットに保存されている
                    return true;
                }
            }

            // Covers a null list that came with no message, such as a body that deserialized to
            // null, so the caller still gets a reason.
            if( m_errorMsg == "" )
                m_errorMsg = "バックアップファイルリストの取得に失敗しました";

            return false;
        }
        // バックアップファイルを1つファイル内部で暗号化しネットに保存
        public bool savenetfile() {
            if( checkmenberIsBlack() ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return false;
            }

            if( m_srcPath == "" ) {
                m_errorMsg = "バックアップファイル名が指定されていません";
                return false;
            }

            if( System.IO.File.Exists( m_srcPath ) == false ) {
                m_errorMsg = "バックアップファイルが見つかりません";
                return false;
            }

            // Sixteen characters from the 36-symbol alphabet; this string becomes the AES key
            // material and is also sent to the server as encryPass.
            String strPass = GeneratePassword( 16 );
            if( strPass.Length != 16 ) {
                m_errorMsg = "暗号化パスワードの生成に失敗しました";
                return false;
            }
            // Writes <directory>\<base name>.ang next to the source. For example, C:\bk\data.tbk
            // becomes C:\bk\data.ang, and an existing file of that name is overwritten. An empty
            // return means encryption failed.
            String strFilePath = FileEncrypt( m_srcPath, strPass );

            if( strFilePath == "" || System.IO.File.Exists( strFilePath ) == false ) {
                m_errorMsg = "ファイルの暗号化・圧縮に失敗しました";
                return false;
            }

            System.IO.FileInfo fileInfo = new System.IO.FileInfo( strFilePath );
            long lngFileSize = fileInfo.Length;
            // The limit applies to the encrypted output; the temporary file is removed before
            // returning so it is not left beside the source.
            if( lngFileSize > ANGMAXSIZE ) {
                m_errorMsg = "アップロードするファイルが大きすぎます";
                System.IO.File.Delete( strFilePath );
                return false;
            }

            // Four credential fields plus fileName, saveTime, fileLength and encryPass.
            int keyCount	    = 4 + 4;
            String[] keyList    = new String[ keyCount ];
            String[] valList    = new String[ keyCount ];

            setParamCert( keyList, valList );

            keyList[ 4 ]   = "fileName";
            // The base name of the .ang file, which is also the source file's base name without
            // its extension.
            valList[ 4 ]   = System.IO.Path.GetFileNameWithoutExtension( strFilePath );

            keyList[ 5 ]   = "saveTime";
            System.DateTime now = System.DateTime.Now;
            // Local time. In a custom format string "/" is replaced by the current culture's date
            // separator, so the text sent can vary with regional settings.
            valList[ 5 ]   = now.ToString( "yyyy/MM/dd HH:mm:ss" );

            keyList[ 6 ]   = "fileLength";
            valList[ 6 ]   = lngFileSize.ToString();

            keyList[ 7 ]   = "encryPass";
            // The random password travels with the upload and comes back in each list entry's
            // encryPass, which restornetfile later passes to FileDecrypt.
            valList[ 7 ]   = strPass;

            m_errorMsg = UploadFile( strFilePath, strURL + "cloudBackUp/save/", keyList, valList, keyCount );
            // The temporary .ang file is deleted after the upload whether it succeeded or not.
            System.IO.File.Delete( strFilePath );

            if( m_errorMsg == "" )
                return true;

            return false;
        }
        // Nseq番目のバックアップファイルを復元
        public bool restornetfile( int nSeq ) {
            if( checkmenberIsBlack() ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return false;
            }

            // Checks against the cached list; with three entries, only 0, 1 and 2 are accepted.
            if( list == null || nSeq < 0 || nSeq >= list.Length ) {
                m_errorMsg = "復元ファイルの指定が無効です";
                return false;
            }

            if( m_dstPath == "" ) {
                m_errorMsg = "復元ファイル名が指定されていません";
                return false;
            }

            int keyCount	    = 4 + 1;
            String[] keyList    = new String[ keyCount ];
            String[] valList    = new String[ keyCount ];

            setParamCert( keyList, valList );
            keyList[ 4 ]   = "uniqueKey";
            valList[ 4 ]   = list[ nSeq ].uniqueKey;
            // The download goes next to the destination with a .ang extension. For example,
            // D:\r\out.tbk is fetched as D:\r\out.ang and then decrypted into D:\r\out.tbk.
            String strEncFile = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( m_dstPath ), System.IO.Path.GetFileNameWithoutExtension( m_dstPath ) ) + ".ang";

            m_errorMsg = DownloadFile( strEncFile, strURL + "cloudBackUp/restore/", keyList, valList, keyCount );

            // DownloadFile deletes the file when the body was a short error code, so a missing
            // file marks a failed download even when no message was set.
            if( System.IO.File.Exists( strEncFile ) == false ) {
                if( m_errorMsg == "" )
                    m_errorMsg = "ファイルのダウンロードに失敗しました";
                return false;
            }

            // Decryption runs only when the download reported no error, and the encrypted copy is
            // removed after the attempt whatever its outcome.
            if( m_errorMsg == "" ) {
                // The password comes from the same list entry whose uniqueKey was requested, so
                // nSeq has to match the list returned by the last getlistinfo.
                m_errorMsg = FileDecrypt( m_dstPath, strEncFile, list[ nSeq ].encryPass );
                System.IO.File.Delete( strEncFile );
            }

            if( m_errorMsg == "" )
                return true;

            return false;
        }
        // Nseq番目のデータをネットから削除
        public bool deletenetfile( int nSeq ) {
            if( checkmenberIsBlack() ) {
                m_errorMsg = ERRSTR_NO_DATA;
                return false;
            }

            if( list == null || nSeq < 0 || nSeq >= list.Length ) {
                m_errorMsg = "削除ファイルの指定が無効です";
                return false;
            }

            int keyCount	    = 4 + 1;
            String[] keyList    = new String[ keyCount ];
            String[] valList    = new String[ keyCount ];

            setParamCert( keyList, valList );
            keyList[ 4 ]   = "uniqueKey";
            valList[ 4 ]   = list[ nSeq ].uniqueKey;

            // Deletes on the server only; the cached list keeps the removed entry, and its indexes
            // do not change until getlistinfo is called again.
            m_errorMsg = CommandNetFile( strURL + "cloudBackUp/delete/", keyList, valList, keyCount );

            if( m_errorMsg == "" )
                return true;

            return false;
        }
        /// <summary>
        /// Returns 0 both before any successful getlistinfo and when the server holds no backups.
        /// </summary>
        public int getlistcount() {
            if( list != null )
                return list.Length;

            return 0;
        }
        // constでとめ list[nSeq].uniqueKey,list[nSeq].fileLength,list[nSeq].fileName,list[nSeq].saveTime,list[nSeq].encryPass
        public String getliststruct( int nSeq, int nType ) {
            // Any bad index, a missing list or a type outside 1 to 5 sets bErr, and the matching
            // branch then returns "". An out-of-range nType matches no branch and also gives "".
            bool bErr = false;
            if( nSeq < 0 || list == null || nSeq >= list.Length || nType < 1 || nType > 5 ) {
                bErr = true;
            }

            String strRet = "";
            // Field mapping: 1 uniqueKey, 2 fileLength, 3 fileName, 4 saveTime, 5 encryPass.
            if( nType == 1 ) {
                strRet = bErr ? "" : list[ nSeq ].uniqueKey;
            }
            else if( nType == 2 ) {
                strRet = bErr ? "" : list[ nSeq ].fileLength;
            }
            else if( nType == 3 ) {
                strRet = bErr ? "" : list[ nSeq ].fileName;
            }
            else if( nType == 4 ) {
                strRet = bErr ? "" : list[ nSeq ].saveTime;
            }
            else if( nType == 5 ) {
                strRet = bErr ? "" : list[ nSeq ].encryPass;
            }

            return strRet;
        }
        //文字列に使用される文字列
        private static readonly string passwordChars =
            "0123456789abcdefghijklmnopqrstuvwxyz";
        //length桁の文字列をランダムに生成して返す
        public string GeneratePassword( int length ) {
            // Each character takes four random bytes read as a uint, modulo 36. For example, a
            // value of 100 gives 100 % 36 = 28, which picks 's' (digits occupy 0 to 9, 'a' is 10).
            StringBuilder sb = new StringBuilder( length );
            using( RNGCryptoServiceProvider r = new RNGCryptoServiceProvider() ) {
                byte[] rnd = new byte[ 4 ];
                for( int i = 0; i < length; i++ ) {
                    //文字列に使用される文字の中から、ランダムに1文字取り出す
                    r.GetBytes( rnd );
                    int pos =
                        (int)( BitConverter.ToUInt32( rnd, 0 ) % (uint)passwordChars.Length );
                    char c =
                        passwordChars[ pos ];
                    //StringBuilderに追加する
                    sb.Append( c );
                }
            }
            return sb.ToString();
        }
        // ファイル暗号化
        private String FileEncrypt( String FilePath, String Password ) {
            // The pipeline is source file → Deflate → AES-128-CBC with PKCS7 → output file. The
            // output layout is the 16-byte IV in the clear, followed by the ciphertext.
            int readsize;
            byte[] buf = new byte[4096];

            // 出力ファイルパス
            String strFilePath = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( FilePath ), System.IO.Path.GetFileNameWithoutExtension( FilePath ) ) + ".ang";

            try {
                using( System.IO.FileStream outStream = new System.IO.FileStream( strFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write ) ) {
                    using( System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged() ) {
                        aes.BlockSize = 128;
                        aes.KeySize   = 128;
                        aes.Mode      = System.Security.Cryptography.CipherMode.CBC;
                        aes.Padding   = System.Security.Cryptography.PaddingMode.PKCS7;

                        // Key derivation: the password's UTF-8 bytes are copied into 16 bytes,
                        // zero-filled if shorter and cut off if longer. The 16-character ASCII
                        // password from GeneratePassword fills it exactly.
                        byte[] key = new byte[16];
                        byte[] pwd = System.Text.Encoding.UTF8.GetBytes( Password );
                        for( int i = 0; i < key.Length; i++ ) {
                            if( i < pwd.Length )
                                key[ i ] = pwd[ i ];
                            else
                                key[ i ] = 0;
                        }
                        aes.Key = key;

                        byte[] iv = new byte[16];
                        using( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() ) {
                            // A fresh random IV for each file, with every byte nonzero;
                            // FileDecrypt recovers it from the file header.
                            rng.GetNonZeroBytes( iv );
                        }
                        aes.IV = iv;

                        System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor( aes.Key, aes.IV );
                        using( CryptoStream encStream = new CryptoStream( outStream, encryptor, CryptoStreamMode.Write ) ) {
                            // Written straight to outStream before any data passes through the
                            // CryptoStream, so the IV sits ahead of the first cipher block.
                            outStream.Write( iv, 0, 16 );
                            // Disposing the DeflateStream flushes the last compressed bytes into
                            // encStream and closes it, which writes the final padded block.
                            // Without this nesting order the output would be truncated.
                            using( System.IO.Compression.DeflateStream compStream = new System.IO.Compression.DeflateStream( encStream, System.IO.Compression.CompressionMode.Compress ) ) {
                                using( System.IO.FileStream fileStream = new System.IO.FileStream( FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read ) ) {
                                    while( ( readsize = fileStream.Read( buf, 0, 4096 ) ) > 0 ) {
                                        compStream.Write( buf, 0, readsize );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch {
                // 途中まで書いた出力ファイルは残さない
                System.IO.File.Delete( strFilePath );
                // An empty path is how savenetfile learns that encryption failed; the partial
                // output has already been deleted.
                return "";
            }

            return strFilePath;
        }
        // ファイル復号
        private String FileDecrypt( String OutFilePath, String FilePath, string Password ) {
            // Mirrors FileEncrypt with the same key derivation, reading the IV from the file
            // header and then decrypting and inflating into OutFilePath. It returns "" on success
            // or the exception's message.
            int readsize;
            byte[] buf = new byte[4096];

            try {
                // The output is created before the input is opened, so a failure partway can leave
                // an empty or partial file at the destination.
                using( System.IO.FileStream outStream = new System.IO.FileStream( OutFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write ) ) {
                    using( System.IO.FileStream inStream = new System.IO.FileStream( FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read ) ) {
                        using( System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged() ) {
                            aes.BlockSize = 128;
                            aes.KeySize   = 128;
                            aes.Mode      = System.Security.Cryptography.CipherMode.CBC;
                            aes.Padding   = System.Security.Cryptography.PaddingMode.PKCS7;
                            byte[] key = new byte[16];
                            byte[] pwd = System.Text.Encoding.UTF8.GetBytes( Password );
                            for( int i = 0; i < key.Length; i++ ) {
                                if( i < pwd.Length )
                                    key[ i ] = pwd[ i ];
                                else
                                    key[ i ] = 0;
                            }
                            aes.Key = key;            
                            byte[] iv = new byte[16];
                            // The first 16 bytes are the IV that FileEncrypt wrote; decryption
                            // starts from the stream position right after them.
                            inStream.Read( iv, 0, 16 );
                            aes.IV = iv;

                            System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor( aes.Key, aes.IV );
                            using( System.Security.Cryptography.CryptoStream decStream = new System.Security.Cryptography.CryptoStream( inStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read ) ) {
                                using( System.IO.Compression.DeflateStream compStream = new System.IO.Compression.DeflateStream( decStream, System.IO.Compression.CompressionMode.Decompress ) ) {
                                    while( ( readsize = compStream.Read( buf, 0, 4096 ) ) > 0 ) {
                                        outStream.Write( buf, 0, readsize );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch( Exception e ) {
                // The system exception text becomes errorMsg directly, so it is not one of the
                // fixed messages above.
                return e.Message;
            }

            return "";
        }
        //multipart/form-dataを使用してファイルアップロード
        public string UploadFile( string filename, string url, string[] keyList, string[] valList, int keyCount ) {
            // Builds a multipart/form-data body by hand: header text with all form fields, then
            // the raw file bytes, then a closing boundary. The result is "" for success, a mapped
            // message, or the network message.
            string strRes = null;

            string fullPath      = System.IO.Path.GetFullPath( filename );
            string formFileName  = System.IO.Path.GetFileName( filename );

            const int     BUFFER_SIZE                     = 4096;
            // The boundary is the decimal text of the tick count, for example "123456789".
            String        strBoundary                     = System.Environment.TickCount.ToString();
            System.Text.Encoding enc                      = System.Text.Encoding.GetEncoding( "utf-8" );

            String strRetText = "";
            try {
                // HttpWebRequestの作成
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create( url );
                // 180,000 ms is three minutes; the other request methods leave HttpWebRequest's
                // default timeout in place.
                req.Timeout       = 180000;            //3分
                req.Method        = "POST";
                req.ContentType   = "multipart/form-data; boundary=" + strBoundary;

                //POST送信するデータを作成
                //データのヘッダーの作成(文字列)
                string FormData   = "";
                FormData   = "--" + strBoundary + "\r\n";
                int nI = 0;
                for( nI = 0; nI < keyCount; nI++ ) {
                    // Each field becomes its own part ending in a boundary line, so the file part
                    // starts right after the last field's boundary. With keyCount 8 the body holds
                    // eight field parts and one file part.
                    FormData += "Content-Disposition: form-data; name=\"" + keyList[ nI ] + "\"\r\n\r\n\"" + valList[ nI ] + "\"\r\n--" + strBoundary + "\r\n";
                }
                FormData   += "Content-Disposition: form-data; name=\"fileData\"; filename=\"" + formFileName + "\"\r\nContent-Type: application/octet-stream\r\nContent-Transfer-Encoding: binary\r\n\r\n";
                //ヘッダーをバイト配列へ変換
                byte[] bHeaderBytes   = enc.GetBytes( FormData );

                // データのフッターの作成(文字列)
                String strFooter = "\r\n--" + strBoundary + "\r\n";
                // フッターをバイト配列へ変換
                byte[] bFooterBytes = enc.GetBytes( strFooter );

                // アップロードするファイルをFileStream形式で開く
                using System.IO.FileStream upFileStrm = new System.IO.FileStream( fullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read );

                //POST送信するデータの長さを指定
                req.ContentLength = bHeaderBytes.Length + bFooterBytes.Length + upFileStrm.Length;

                // リクエストのストリームを取得し送信データを書き込む
                // HTTPデータ送信処理(バイナリ)
                System.IO.Stream reqStrm = req.GetRequestStream();
                reqStrm.Write( bHeaderBytes, 0, bHeaderBytes.Length );
                // アップロードするファイルを読み込むためのByte型の配列
                byte[] buffer = new Byte[ BUFFER_SIZE ];
                // 読み込んだファイルのサイズ
                int readSize = 0;

                // Copies the file into the request in 4 KB chunks, so the whole file is never held
                // in memory.
                while( ( readSize = upFileStrm.Read( buffer, 0, buffer.Length ) ) != 0 ) {
                    reqStrm.Write( buffer, 0, readSize );
                }
                upFileStrm.Close();
                reqStrm.Write( bFooterBytes, 0, bFooterBytes.Length );
                reqStrm.Close();

                // レスポンス.テキストで結果を取得
                // サーバよりの応答を受信するためのHttpWebResponseを取得
                System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
                System.IO.Stream st             = resp.GetResponseStream();

                System.IO.StreamReader sr       = new System.IO.StreamReader( st, enc );

                strRes = sr.ReadToEnd();
                sr.Close();

                // エラー文字列編集
                switch( strRes ) {
                    case APIERR_SERVER:
                        strRetText      = APIERRSTR_SERVER;
                        break;
                    case APIERR_USER_CHECK:
                        strRetText      = APIERRSTR_USER_CHECK;
                        break;
                    case APIERR_NG_REG:
                        strRetText      = APIERRSTR_NG_REG;
                        break;
                    case APIERR_PASSWORD:
                        strRetText      = APIERRSTR_PASSWORD;
                        break;
                    case APIERR_OVER_DATE:
                        strRetText      = APIERRSTR_OVER_DATE;
                        break;
                    case APIERR_NO_REG:
                        strRetText      = APIERRSTR_NO_REG;
                        break;
                    case APIERR_UPLOADFILE:
                        strRetText      = APIERRSTR_UPLOADFILE;
                        break;
                    default:
                        strRetText      = "";
                        break;
                }
            }
            catch {
                // GetResponse throws a WebException for HTTP error statuses and timeouts; these,
                // like any other exception, are reported as the network message.
                strRetText  = ERRSTR_NETWORK;
            }
            return strRetText;
        }
        // バックアップファイルのリストをダウンロードする
        public SaveFile[] DownloadList( ref string strerror, string url, string[] keyList, string[] valList, int keyCount ) {
            // Posts URL-encoded credentials and expects a JSON array of SaveFile objects, or a
            // short code string on error. The error goes out through strerror and the array
            // through the return value.
            System.Text.Encoding enc  = System.Text.Encoding.GetEncoding( "utf-8" );

            strerror = "";

            try {
                // HttpWebRequestの作成
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create( url );
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                String strSendData = "";

                int nI = 0;
                for( nI = 0; nI < keyCount; nI++ ) {
                    // Values are URL-encoded but keys are not; for example, the four credentials
                    // give "softCode=…&productID=…&serialNo=…&accessPass=…" with no trailing '&'.
                    strSendData += keyList[ nI ] + "=" + WebUtility.UrlEncode( valList[ nI ] ) + ( ( nI < keyCount - 1 ) ? "&" : "" );
                }
                byte[] data = enc.GetBytes( strSendData );

                //POST送信するデータの長さを指定
                req.ContentLength = data.Length;

                // リクエストのストリームを取得し送信データを書き込む
                System.IO.Stream reqStrm = req.GetRequestStream();
                reqStrm.Write( data, 0, data.Length );
                reqStrm.Close();

                // レスポンス.テキストで結果を取得
                // サーバよりの応答を受信するためのHttpWebResponseを取得
                System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
                MemoryStream ms;
                using( System.IO.Stream stream = resp.GetResponseStream() ) {
                    ms = new MemoryStream();
                    byte[] readBytes = new byte[ 1024 ];
                    int readBytesSize;

                    // The whole response is buffered in memory so it can be read a second time as
                    // plain text if JSON parsing fails.
                    do {
                        readBytesSize = stream.Read( readBytes, 0, readBytes.Length );
                        ms.Write( readBytes, 0, readBytesSize );
                    } while( readBytesSize > 0 );
                }

                ms.Seek( 0, System.IO.SeekOrigin.Begin );
                SaveFile[] fileList = null;
                // A body that does not parse as a SaveFile array is treated as an error code
                // instead of a list.
                try {
                    DataContractJsonSerializer ds = new DataContractJsonSerializer( typeof( SaveFile[] ) );
                    fileList = (SaveFile[])ds.ReadObject( ms );
                }
                catch( System.Runtime.Serialization.SerializationException ) {
                    ms.Seek( 0, System.IO.SeekOrigin.Begin );
                    System.IO.StreamReader sr = new System.IO.StreamReader( ms, enc );
                    String txt =  sr.ReadToEnd();

                    // エラー文字列編集
                    switch( txt ) {
                        case APIERR_SERVER:
                            strerror = APIERRSTR_SERVER;
                            break;
                        case APIERR_USER_CHECK:
                            strerror = APIERRSTR_USER_CHECK;
                            break;
                        case APIERR_NG_REG:
                            strerror = APIERRSTR_NG_REG;
                            break;
                        case APIERR_PASSWORD:
                            strerror = APIERRSTR_PASSWORD;
                            break;
                        case APIERR_OVER_DATE:
                            strerror = APIERRSTR_OVER_DATE;
                            break;
                        case APIERR_NO_REG:
                            strerror = APIERRSTR_NO_REG;
                            break;
                        // The default here is a server error, unlike CommandNetFile, because a
                        // body that is neither JSON nor a known code never means success.
                        default:
                            strerror = APIERRSTR_SERVER;
                            break;

                    }
                    sr.Close();
                    ms.Close();
                    return null;
                }
                // Covers a body that parses to null, such as a JSON null, which getlistinfo then
                // reports with its own message.
                if( fileList == null ) {
                    return null;
                }

                return fileList;
            }
            catch {
                // Network failures and any other exceptions end up here, leaving the return value
                // null.
                strerror = ERRSTR_NETWORK;
            }
            return null;
        }
        // Dataファイルをダウンロードする
        public string DownloadFile( string filename, string url, string[] keyList, string[] valList, int keyCount ) {
            // Streams the response body into filename and then inspects its size, because error
            // replies come back as a short code body instead of file data.
            System.Text.Encoding enc  = System.Text.Encoding.GetEncoding( "utf-8" );

            String strError   = "";
            try {
                // HttpWebRequestの作成
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create( url );
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                String strSendData = "";
                int nI = 0;
                for( nI = 0; nI < keyCount; nI++ ) {
                    strSendData += keyList[ nI ] + "=" + WebUtility.UrlEncode( valList[ nI ] ) + ( ( nI < keyCount - 1 ) ? "&" : "" );
                }
                byte[] data = enc.GetBytes( strSendData );

                //POST送信するデータの長さを指定
                req.ContentLength = data.Length;

                // リクエストのストリームを取得し送信データを書き込む
                System.IO.Stream reqStrm = req.GetRequestStream();
                reqStrm.Write( data, 0, data.Length );
                reqStrm.Close();

                // レスポンス.テキストで結果を取得
                // サーバよりの応答を受信するためのHttpWebResponseを取得
                System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
                System.IO.Stream stream         = resp.GetResponseStream();

                // 出力ファイルを開く
                using System.IO.FileStream outFileStrm = new System.IO.FileStream( filename, System.IO.FileMode.Create, System.IO.FileAccess.Write );
                // Streamを読み込むためのbyte配列
                byte[]      readBytes            = new byte[ 1024 ];
                // Streamを読み込み、ファイルストリームにバイナリ出力
                int readBytesSize = 0;
                while( true ) {
                    readBytesSize   = stream.Read( readBytes, 0, readBytes.Length );
                    if( readBytesSize == 0 ) {
                        break;
                    }
                    outFileStrm.Write( readBytes, 0, readBytesSize );
                }

                outFileStrm.Close();
                stream.Close();

                // エラー文字列編集
                strError = "";

                System.IO.FileInfo fileObj = new System.IO.FileInfo( filename );
                // Codes are one or two characters, while a real file from FileEncrypt is at least
                // 32 bytes (a 16-byte IV plus one cipher block), so a body under 4 bytes is read
                // as a code.
                if( fileObj.Length < 4 ) {  // エラーが発生しても.dataファイルは作られる
                    String txt = null;
                    using( System.IO.FileStream stream2 = new System.IO.FileStream( filename, System.IO.FileMode.Open, System.IO.FileAccess.Read ) ) {
                        using( System.IO.StreamReader sr = new System.IO.StreamReader( stream2, enc ) ) {
                            txt = sr.ReadToEnd();
                            sr.Close();
                        }
                        stream2.Close();
                    }
                    // Deleting the code file is what makes restornetfile see a missing .ang file
                    // and stop before decryption.
                    System.IO.File.Delete( filename );

                    switch( txt ) {
                        case APIERR_SERVER:
                            strError      = APIERRSTR_SERVER;
                            break;
                        case APIERR_USER_CHECK:
                            strError      = APIERRSTR_USER_CHECK;
                            break;
                        case APIERR_NG_REG:
                            strError      = APIERRSTR_NG_REG;
                            break;
                        case APIERR_PASSWORD:
                            strError      = APIERRSTR_PASSWORD;
                            break;
                        case APIERR_OVER_DATE:
                            strError      = APIERRSTR_OVER_DATE;
                            break;
                        case APIERR_NO_REG:
                            strError      = APIERRSTR_NO_REG;
                            break;
                        default:
                            // An unknown short body counts as a server error, since no code this
                            // small can be a valid download.
                            strError      = APIERRSTR_SERVER;
                            break;
                    }
                }
            }
            catch {
                // Any exception during the request or the write is reported as the network
                // message.
                strError = ERRSTR_NETWORK;
            }
            return strError;
        }
        // 戻り文字列をチェックするA,netのAPIを呼び出す
        public string CommandNetFile( string url, string[] keyList, string[] valList, int keyCount ) {
            string strRes = null;

            System.Text.Encoding enc  = System.Text.Encoding.GetEncoding( "utf-8" );

            String strError = "";
            try {
                // HttpWebRequestの作成
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create( url );
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                string strSendData = "";
                int nI = 0;
                for( nI = 0; nI < keyCount; nI++ ) {
                    strSendData += keyList[ nI ] + "=" + WebUtility.UrlEncode( valList[ nI ] ) + ( nI < keyCount - 1 ? "&" : "" );
                }
                byte[] data = enc.GetBytes( strSendData );

                //POST送信するデータの長さを指定
                req.ContentLength = data.Length;

                // リクエストのストリームを取得し送信データを書き込む
                System.IO.Stream reqStrm = req.GetRequestStream();
                reqStrm.Write( data, 0, data.Length );
                reqStrm.Close();

                // レスポンス.テキストで結果を取得
                // サーバよりの応答を受信するためのHttpWebResponseを取得
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                System.IO.Stream st  = resp.GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader( st, enc );

                strRes = sr.ReadToEnd();
                st.Close();
                sr.Close();

                // エラー文字列編集
                switch( strRes ) {
                    case APIERR_SERVER:
                        strError      = APIERRSTR_SERVER;
                        break;
                    case APIERR_USER_CHECK:
                        strError      = APIERRSTR_USER_CHECK;
                        break;
                    case APIERR_NG_REG:
                        strError      = APIERRSTR_NG_REG;
                        break;
                    case APIERR_PASSWORD:
                        strError      = APIERRSTR_PASSWORD;
                        break;
                    case APIERR_OVER_DATE:
                        strError      = APIERRSTR_OVER_DATE;
                        break;
                    case APIERR_NO_REG:
                        strError      = APIERRSTR_NO_REG;
                        break;
                    // Everything not listed, including "1", "4" and empty bodies, counts as
                    // success.
                    default:
                        strError      = "";
                        break;
                }
            }
            catch {
                strError  = ERRSTR_NETWORK;
            }
            return strError;
        }
        // 有効期限を求める
        public string GetEndDate( ref string strEndDate, string url, string[] keyList, string[] valList, int keyCount ) {
            string strRes = null;
            System.Text.Encoding enc  = System.Text.Encoding.GetEncoding( "utf-8" );

            String strError = null;
            try {
                // HttpWebRequestの作成
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create( url );
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                string strSendData = "";
                var nI = 0;
                for( nI = 0; nI < keyCount; nI++ ) {
                    strSendData += keyList[ nI ] + "=" + WebUtility.UrlEncode( valList[ nI ] ) + ( nI < keyCount - 1 ? "&" : "" );
                }
                var data = enc.GetBytes( strSendData );

                //POST送信するデータの長さを指定
                req.ContentLength = data.Length;

                // リクエストのストリームを取得し送信データを書き込む
                System.IO.Stream reqStrm = req.GetRequestStream();
                reqStrm.Write( data, 0, data.Length );
                reqStrm.Close();

                // サーバよりの応答を受信するためのHttpWebResponseを取得
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                System.IO.Stream st  = resp.GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader( st, enc );

                strRes = sr.ReadToEnd();
                st.Close();
                sr.Close();

                switch( strRes ) {
                    case APIERR_SERVER:
                        strError      = APIERRSTR_SERVER;
                        break;
                    case APIERR_USER_CHECK:
                        strError      = APIERRSTR_USER_CHECK;
                        break;
                    case APIERR_NG_REG:
                        strError      = APIERRSTR_NG_REG;
                        break;
                    case APIERR_PASSWORD:
                        strError      = APIERRSTR_PASSWORD;
                        break;
                    case APIERR_OVER_DATE:
                        strError      = APIERRSTR_OVER_DATE;
                        break;
                    case APIERR_NO_REG:
                        strError      = APIERRSTR_NO_REG;
                        break;
                    default:
                        strError      = "";
                        // An empty body makes strRes[0] throw, which the catch below turns into
                        // the network message; a body without the leading 'D' leaves strEndDate
                        // unchanged and still returns "".
                        if( strRes[ 0 ] == 'D' )
                            strEndDate = strRes.Substring( 1 );
                        break;
                }
            }
            catch {
                strError  = ERRSTR_NETWORK;
            }
            return strError;
        }
        #endregion
    }
    /// <summary>
    /// Plain value type with the same five string fields as SaveFile.
    /// </summary>
    public struct savefileinfo {
        public String uniqueKey;
        public String fileName;
        public String saveTime;
        public String fileLength;
        public String encryPass;
    }
    /// <summary>
    /// Data contract for one list entry. DataMember applies to internal fields as well, so the JSON
    /// keys match these field names, and every value, including fileLength and saveTime, arrives as
    /// a string.
    /// </summary>
    [DataContract]
    public class SaveFile {
        [DataMember]
        internal String uniqueKey;
        [DataMember]
        internal String fileName;
        [DataMember]
        internal String saveTime;
        [DataMember]
        internal String fileLength;
        [DataMember]
        internal String encryPass;
    }
}
