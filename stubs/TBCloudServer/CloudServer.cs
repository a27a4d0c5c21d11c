// クラウドバックアップサーバーの代替(スタブ)
// 本物のサーバーは使えないため、TBClient1 が呼ぶ API (shared/cloud-api.md) だけをメモリ上の状態で応答する。
// 保守サポート会員は有償のため最初は一件もなく、AddMember (テストのみが呼ぶ) でだけ登録される。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace TBCloudStub {
    public class CloudServer {
        #region 定数
        const String APIERR_SERVER       = "0";
        const String APIERR_NOERROR      = "1";
        const String APIERR_USER_CHECK   = "2";
        const String APIERR_NG_REG       = "3";
        const String APIERR_OK_REG       = "4";
        const String APIERR_PASSWORD     = "5";
        const String APIERR_OVER_DATE    = "6";
        const String APIERR_NO_REG       = "7";
        const String APIERR_UPLOADFILE   = "8";
        #endregion
        #region 内部クラス
        class Account {
            public String accessPass;
            public String endDate;
            public List<SaveFile> files = new List<SaveFile>();
        }
        class SaveFile {
            public String uniqueKey;
            public String fileName;
            public String saveTime;
            public String fileLength;
            public String encryPass;
            [JsonIgnore]
            public byte[] data;
        }
        #endregion
        #region メンバー変数
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<String, String> m_members = new Dictionary<String, String>();
        private readonly Dictionary<String, Account> m_accounts = new Dictionary<String, Account>();
        private readonly Object m_lock = new Object();
        #endregion
        #region コンストラクタ
        public CloudServer( String strPrefix ) {
            m_listener.Prefixes.Add( strPrefix );
        }
        #endregion

        #region メソッド
        static void Main( String[] args ) {
            String strPrefix = args.Length > 0 ? args[ 0 ] : "http://127.0.0.1:8080/";
            new CloudServer( strPrefix ).Start();
            Console.WriteLine( "TBCloudServer: " + strPrefix );
            Thread.Sleep( Timeout.Infinite );
        }
        // サポート会員の登録(テストのみ)
        public void AddMember( String strComnisID, String strSerialNo, String strEndDate ) {
            lock( m_lock ) {
                m_members[ strComnisID + "\n" + strSerialNo ] = strEndDate;
            }
        }
        public void Start() {
            m_listener.Start();
            Thread thread = new Thread( Serve );
            thread.IsBackground = true;
            thread.Start();
        }
        public void Stop() {
            m_listener.Stop();
        }
        // 受信ループ
        private void Serve() {
            while( m_listener.IsListening ) {
                HttpListenerContext ctx;
                try {
                    ctx = m_listener.GetContext();
                }
                catch( Exception ) {
                    return;
                }
                try {
                    byte[] res;
                    lock( m_lock ) {
                        res = Answer( ctx.Request );
                    }
                    if( res == null ) {
                        ctx.Response.StatusCode = 404;
                    }
                    else {
                        ctx.Response.ContentLength64 = res.Length;
                        ctx.Response.OutputStream.Write( res, 0, res.Length );
                    }
                }
                catch( Exception ) {
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }
        // 要求に応答する。不明なパスは null
        private byte[] Answer( HttpListenerRequest req ) {
            String[] path = req.Url.AbsolutePath.Trim( '/' ).Split( '/' );
            if( path.Length != 2 || path[ 0 ] != "cloudBackUp" )
                return null;
            String strName = path[ 1 ];

            byte[] body;
            using( MemoryStream ms = new MemoryStream() ) {
                req.InputStream.CopyTo( ms );
                body = ms.ToArray();
            }
            Dictionary<String, String> param = new Dictionary<String, String>();
            byte[] fileData = null;
            if( ( req.ContentType ?? "" ).StartsWith( "multipart/form-data" ) )
                fileData = ReadMultipart( body, req.ContentType, param );
            else
                ReadForm( Encoding.UTF8.GetString( body ), param );

            String strAccountKey = Get( param, "softCode" ) + "\n" + Get( param, "productID" ) + "\n" + Get( param, "serialNo" );
            Account acc;
            m_accounts.TryGetValue( strAccountKey, out acc );

            if( strName == "saveAccessPass" ) {
                String strEndDate;
                if( m_members.TryGetValue( Get( param, "comnisID" ) + "\n" + Get( param, "serialNo" ), out strEndDate ) == false )
                    return Text( APIERR_NO_REG );
                if( IsOverDate( strEndDate ) )
                    return Text( APIERR_OVER_DATE );
                if( acc != null )
                    return Text( APIERR_NG_REG );
                acc = new Account();
                acc.accessPass = Get( param, "accessPass" );
                acc.endDate = strEndDate;
                m_accounts[ strAccountKey ] = acc;
                return Text( APIERR_OK_REG );
            }
            if( Array.IndexOf( new String[] { "updateAccessPass", "getEndDate", "list", "save", "restore", "delete" }, strName ) < 0 )
                return null;

            // 認証
            if( acc == null )
                return Text( APIERR_USER_CHECK );
            if( acc.accessPass != Get( param, "accessPass" ) )
                return Text( APIERR_PASSWORD );
            if( IsOverDate( acc.endDate ) )
                return Text( APIERR_OVER_DATE );

            SaveFile file = acc.files.Find( f => f.uniqueKey == Get( param, "uniqueKey" ) );
            switch( strName ) {
                case "updateAccessPass":
                    acc.accessPass = Get( param, "newAccessPass" );
                    return Text( APIERR_NOERROR );
                case "getEndDate":
                    return Text( "D" + acc.endDate );
                case "list":
                    return JsonSerializer.SerializeToUtf8Bytes( acc.files, new JsonSerializerOptions { IncludeFields = true } );
                case "save":
                    if( fileData == null || fileData.Length == 0 )
                        return Text( APIERR_UPLOADFILE );
                    file = new SaveFile();
                    file.uniqueKey = Guid.NewGuid().ToString( "N" );
                    file.fileName = Get( param, "fileName" );
                    file.saveTime = Get( param, "saveTime" );
                    file.fileLength = Get( param, "fileLength" );
                    file.encryPass = Get( param, "encryPass" );
                    file.data = fileData;
                    acc.files.Add( file );
                    return Text( APIERR_NOERROR );
                case "restore":
                    return file == null ? Text( APIERR_SERVER ) : file.data;
                default:
                    if( file == null )
                        return Text( APIERR_SERVER );
                    acc.files.Remove( file );
                    return Text( APIERR_NOERROR );
            }
        }
        private static byte[] Text( String strText ) {
            return Encoding.UTF8.GetBytes( strText );
        }
        private static String Get( Dictionary<String, String> param, String strKey ) {
            String strVal;
            return param.TryGetValue( strKey, out strVal ) ? strVal : "";
        }
        private static bool IsOverDate( String strEndDate ) {
            return DateTime.ParseExact( strEndDate, "yyyy/MM/dd", CultureInfo.InvariantCulture ) < DateTime.Today;
        }
        // key=value&key=value (値は URL エンコード)
        private static void ReadForm( String strBody, Dictionary<String, String> param ) {
            foreach( String strPair in strBody.Split( '&' ) ) {
                int nPos = strPair.IndexOf( '=' );
                if( nPos > 0 )
                    param[ strPair.Substring( 0, nPos ) ] = WebUtility.UrlDecode( strPair.Substring( nPos + 1 ) );
            }
        }
        // multipart/form-data を読み、fileData の中身を返す。値の前後の " は取り除く
        private static byte[] ReadMultipart( byte[] body, String strContentType, Dictionary<String, String> param ) {
            String strBoundary = strContentType.Substring( strContentType.IndexOf( "boundary=" ) + 9 ).Trim( '"' );
            byte[] delim = Encoding.UTF8.GetBytes( "\r\n--" + strBoundary );
            byte[] data = new byte[ body.Length + 2 ];
            data[ 0 ] = (byte)'\r';
            data[ 1 ] = (byte)'\n';
            Array.Copy( body, 0, data, 2, body.Length );

            byte[] fileData = null;
            int nStart = IndexOf( data, delim, 0 );
            while( nStart >= 0 ) {
                int nPart = nStart + delim.Length + 2;  // 区切りの後の \r\n
                int nEnd = IndexOf( data, delim, nPart );
                if( nEnd < 0 )
                    break;
                int nHead = IndexOf( data, Encoding.UTF8.GetBytes( "\r\n\r\n" ), nPart );
                if( nHead < 0 || nHead > nEnd )
                    break;
                String strHead = Encoding.UTF8.GetString( data, nPart, nHead - nPart );
                int nName = strHead.IndexOf( "name=\"" ) + 6;
                String strKey = strHead.Substring( nName, strHead.IndexOf( '"', nName ) - nName );
                byte[] val = new byte[ nEnd - nHead - 4 ];
                Array.Copy( data, nHead + 4, val, 0, val.Length );
                if( strKey == "fileData" )
                    fileData = val;
                else
                    param[ strKey ] = Encoding.UTF8.GetString( val ).Trim( '"' );
                nStart = nEnd;
            }
            return fileData;
        }
        private static int IndexOf( byte[] data, byte[] pat, int nFrom ) {
            int nPos = data.AsSpan( nFrom ).IndexOf( pat );
            return nPos < 0 ? -1 : nFrom + nPos;
        }
        #endregion
    }
}
