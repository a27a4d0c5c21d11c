/*
 * xUnit tests that drive TBClient1 against the in-memory CloudServer stub, which ServerFixture
 * starts once on a free loopback port and shares across every test in the class. The test class
 * constructor runs again for each test and gives it its own temporary folder for the backup files
 * it writes, and Dispose removes that folder afterwards. The server's members and accounts last
 * for the whole class, so each test uses its own serial number to keep registrations from
 * colliding. Helpers build clients with a fixed softcode and productID and register a support
 * member before regacount. Msg reads the client's own private message strings by reflection, so
 * the asserts follow whatever text the client uses.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using TBCloudStub;
using TBNetlib;
using Xunit;

namespace TBNetlib.Tests {
    // テスト用サーバー: 空いているループバックのポートで起動し、TBNETLIB_URL をそこへ向ける
    public class ServerFixture : IDisposable {
        /// <summary>
        /// Tests reach this shared instance to call AddMember, which is the only way a support
        /// member gets registered.
        /// </summary>
        public CloudServer server;
        public ServerFixture() {
            // Port 0 makes the OS choose a free port. The listener is stopped straight away so
            // that CloudServer's HttpListener can take the same number.
            TcpListener tcp = new TcpListener( IPAddress.Loopback, 0 );
            tcp.Start();
            int nPort = ( (IPEndPoint)tcp.LocalEndpoint ).Port;
            tcp.Stop();
            String strURL = "http://127.0.0.1:" + nPort + "/";
            // This is set in the fixture constructor, which xUnit runs before it builds the first
            // test class instance.
            Environment.SetEnvironmentVariable( "TBNETLIB_URL", strURL );
            server = new CloudServer( strURL );
            server.Start();
        }
        public void Dispose() {
            server.Stop();
        }
    }

    public class TBClientTests : IClassFixture<ServerFixture>, IDisposable {
        const String END_DATE = "2099/12/31";
        private readonly CloudServer m_server;
        private readonly String m_strDir;

        public TBClientTests( ServerFixture fixture ) {
            m_server = fixture.server;
            // A GUID-named folder keeps each test's files apart from those of every other test.
            m_strDir = Path.Combine( Path.GetTempPath(), "tbnetlib-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( m_strDir );
        }
        public void Dispose() {
            // The recursive delete also removes restored files and any leftovers that the client
            // writes into this folder.
            Directory.Delete( m_strDir, true );
        }

        // クライアント自身のメッセージ
        private static String Msg( String strName ) {
            // strName must name a non-public static field of TBClient1. Otherwise GetField returns
            // null and the GetValue call throws.
            return (String)typeof( TBClient1 ).GetField( strName, BindingFlags.NonPublic | BindingFlags.Static ).GetValue( null );
        }
        private static TBClient1 NewClient( String strSerialNo ) {
            TBClient1 client = new TBClient1();
            client.softcode = "TB01";
            client.productID = "P100";
            client.serialNo = strSerialNo;
            // アクセスキーにはフォームの予約文字を含める
            client.accessPass = "key&+=%" + strSerialNo;
            // The access key set above contains &, +, = and %. The stub splits the body on & and
            // URL-decodes each value, so every authenticated call succeeds only if the client
            // encodes these characters.
            return client;
        }
        // 会員登録済みのアカウント
        private TBClient1 Registered( String strSerialNo ) {
            // END_DATE lies far after today, so the stub's IsOverDate check never refuses this
            // member.
            m_server.AddMember( "C1234", strSerialNo, END_DATE );
            TBClient1 client = NewClient( strSerialNo );
            // On failure the client's errorMsg becomes the assert message.
            Assert.True( client.regacount( "C1234" ), client.errorMsg );
            return client;
        }
        private String WriteFile( String strName, byte[] data ) {
            String strPath = Path.Combine( m_strDir, strName );
            File.WriteAllBytes( strPath, data );
            return strPath;
        }
        private static byte[] Sample( String strLabel ) {
            StringBuilder sb = new StringBuilder();
            // The text repeats 300 times with multibyte UTF-8 characters, so it deflates well and
            // is larger than 4096 bytes.
            for( int nI = 0; nI < 300; nI++ )
                sb.Append( strLabel + " バックアップデータ 行" + nI + "\r\n" );
            return Encoding.UTF8.GetBytes( sb.ToString() );
        }

        #region ジョブ
        [Fact]
        public void Regacount_RegistersMembersAccount() {
            m_server.AddMember( "C1234", "SN-REG", END_DATE );
            TBClient1 client = NewClient( "SN-REG" );
            Assert.True( client.regacount( "C1234" ) );
            // A successful call leaves errorMsg empty.
            Assert.Equal( "", client.errorMsg );
        }
        [Fact]
        public void ChgacPass_NewKeyWorksOldIsRefused() {
            TBClient1 client = Registered( "SN-CHG" );
            Assert.True( client.chgacPass( "new&key" ), client.errorMsg );

            // The old key is now refused: the stub answers with the password error and getenddate
            // gives "".
            Assert.Equal( "", client.getenddate() );
            Assert.Equal( Msg( "APIERRSTR_PASSWORD" ), client.errorMsg );
            // "new" is refused as well, which shows that "new&key" was not cut at the & on its way
            // to the stub.
            client.accessPass = "new";
            Assert.Equal( "", client.getenddate() );
            client.accessPass = "new&key";
            // The stub answers "D2099/12/31", and the test expects the date without the leading D.
            Assert.Equal( END_DATE, client.getenddate() );
        }
        [Fact]
        public void Getenddate_ReturnsMembershipEndDate() {
            TBClient1 client = Registered( "SN-END" );
            Assert.Equal( END_DATE, client.getenddate() );
            Assert.Equal( "", client.errorMsg );
        }
        [Fact]
        public void Savenetfile_ListsEachBackupAsSent() {
            TBClient1 client = Registered( "SN-LIST" );
            // A fresh account lists successfully with zero entries.
            Assert.True( client.getlistinfo() );
            Assert.Equal( 0, client.getlistcount() );

            byte[][] data = { Sample( "一" ), Sample( "二" ) };
            for( int nI = 0; nI < 2; nI++ ) {
                client.srcPath = WriteFile( "backup" + nI + ".tbk", data[ nI ] );
                Assert.True( client.savenetfile(), client.errorMsg );
            }
            Assert.True( client.getlistinfo(), client.errorMsg );
            Assert.Equal( 2, client.getlistcount() );
            for( int nI = 0; nI < 2; nI++ ) {
                // 送られた長さ: IV 16 バイト + deflate を AES(PKCS7) で暗号化した長さ
                MemoryStream ms = new MemoryStream();
                using( DeflateStream ds = new DeflateStream( ms, CompressionMode.Compress, true ) )
                    ds.Write( data[ nI ], 0, data[ nI ].Length );
                Assert.NotEqual( "", client.getliststruct( nI, 1 ) );
                // PKCS7 always adds between 1 and 16 bytes of padding. For example, a 100-byte
                // deflate gives 100/16 = 6, then (6 + 1) * 16 = 112, and adding the 16-byte IV
                // gives "128".
                Assert.Equal( ( 16 + ( ms.Length / 16 + 1 ) * 16 ).ToString(), client.getliststruct( nI, 2 ) );
                // Types 1 to 5 are uniqueKey, fileLength, fileName, saveTime and encryPass. The
                // name is expected without its folder and its .tbk extension.
                Assert.Equal( "backup" + nI, client.getliststruct( nI, 3 ) );
                DateTime saveTime = DateTime.ParseExact( client.getliststruct( nI, 4 ), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture );
                Assert.True( Math.Abs( ( DateTime.Now - saveTime ).TotalMinutes ) < 1 );
                Assert.Matches( "^[0-9a-z]{16}$", client.getliststruct( nI, 5 ) );
            }
            Assert.NotEqual( client.getliststruct( 0, 1 ), client.getliststruct( 1, 1 ) );
            Assert.NotEqual( client.getliststruct( 0, 5 ), client.getliststruct( 1, 5 ) );
        }
        [Fact]
        public void Restornetfile_WritesTheSavedBytes() {
            TBClient1 client = Registered( "SN-RES" );
            byte[] data = Sample( "復元" );
            Assert.True( data.Length > 4096 );
            // Another backup is saved first so that the target sits at index 1. The stub appends
            // saves to its list in order.
            client.srcPath = WriteFile( "other.tbk", Sample( "別" ) );
            Assert.True( client.savenetfile(), client.errorMsg );
            client.srcPath = WriteFile( "data.tbk", data );
            Assert.True( client.savenetfile(), client.errorMsg );
            Assert.True( client.getlistinfo(), client.errorMsg );

            client.dstPath = Path.Combine( m_strDir, "restored.tbk" );
            Assert.True( client.restornetfile( 1 ), client.errorMsg );
            Assert.Equal( data, File.ReadAllBytes( client.dstPath ) );
        }
        [Fact]
        public void Deletenetfile_RemovesOnlyThatBackup() {
            TBClient1 client = Registered( "SN-DEL" );
            for( int nI = 0; nI < 2; nI++ ) {
                client.srcPath = WriteFile( "del" + nI + ".tbk", Sample( "削除" + nI ) );
                Assert.True( client.savenetfile(), client.errorMsg );
            }
            Assert.True( client.getlistinfo(), client.errorMsg );
            // Like every index-based call here, this runs after getlistinfo.
            Assert.True( client.deletenetfile( 1 ), client.errorMsg );

            // The list is fetched again to see what the server now holds.
            Assert.True( client.getlistinfo(), client.errorMsg );
            Assert.Equal( 1, client.getlistcount() );
            Assert.Equal( "del0", client.getliststruct( 0, 3 ) );
        }
        #endregion

        #region 規則
        [Fact]
        public void MissingFieldOrComnisIDLength_IsNoData() {
            TBClient1 client = NewClient( "SN-NODATA" );
            // An empty field is refused with ERRSTR_NO_DATA.
            client.productID = "";
            Assert.False( client.getlistinfo() );
            Assert.Equal( Msg( "ERRSTR_NO_DATA" ), client.errorMsg );

            m_server.AddMember( "C1234", "SN-NODATA", END_DATE );
            client = NewClient( "SN-NODATA" );
            // A 4-character and a 9-character comnisID are both refused, while the 5-character
            // "C1234" used elsewhere registers.
            foreach( String strComnisID in new String[] { "C123", "C1234567X" } ) {
                // Clearing errorMsg ensures the assert sees the message set by this call, not one
                // left from the previous pass.
                client.errorMsg = "";
                Assert.False( client.regacount( strComnisID ) );
                Assert.Equal( Msg( "ERRSTR_NO_DATA" ), client.errorMsg );
            }
        }
        [Fact]
        public void Regacount_ServerRefusals() {
            // サポート会員でない
            TBClient1 client = NewClient( "SN-NOMEMBER" );
            // The stub has no member for this comnisID and serialNo pair.
            Assert.False( client.regacount( "C1234" ) );
            Assert.Equal( Msg( "APIERRSTR_NO_REG" ), client.errorMsg );
            // 未登録のアカウント
            Assert.Equal( "", client.getenddate() );
            Assert.Equal( Msg( "APIERRSTR_USER_CHECK" ), client.errorMsg );
            // 二重登録
            client = Registered( "SN-TWICE" );
            // The account created by Registered already exists, so a second registration is
            // refused.
            Assert.False( client.regacount( "C1234" ) );
            Assert.Equal( Msg( "APIERRSTR_NG_REG" ), client.errorMsg );
            // 有効期限切れ
            m_server.AddMember( "C1234", "SN-EXPIRED", DateTime.Today.AddDays( -1 ).ToString( "yyyy/MM/dd", CultureInfo.InvariantCulture ) );
            client = NewClient( "SN-EXPIRED" );
            Assert.False( client.regacount( "C1234" ) );
            Assert.Equal( Msg( "APIERRSTR_OVER_DATE" ), client.errorMsg );
        }
        [Fact]
        public void Savenetfile_RefusesBadSource() {
            TBClient1 client = Registered( "SN-BADSRC" );
            // srcPath was never set.
            Assert.False( client.savenetfile() );
            Assert.Equal( "バックアップファイル名が指定されていません", client.errorMsg );

            client.srcPath = Path.Combine( m_strDir, "none.tbk" );
            Assert.False( client.savenetfile() );
            Assert.Equal( "バックアップファイルが見つかりません", client.errorMsg );

            // 他のプログラムが開いているファイル
            client.srcPath = WriteFile( "locked.tbk", Sample( "使用中" ) );
            // FileShare.None makes any other open of this file fail while the using block lasts.
            using( FileStream locked = new FileStream( client.srcPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None ) ) {
                Assert.False( client.savenetfile() );
                Assert.Equal( "ファイルの暗号化・圧縮に失敗しました", client.errorMsg );
            }
            // After a failure, no intermediate .ang file may remain next to the source.
            Assert.False( File.Exists( Path.Combine( m_strDir, "locked.ang" ) ) );

            // 圧縮できないデータは暗号化後に ANGMAXSIZE を超える
            byte[] data = new byte[ 15 * 1024 * 1024 ];
            // A fixed seed keeps the data the same on every run.
            new Random( 1 ).NextBytes( data );
            client.srcPath = WriteFile( "large.tbk", data );
            Assert.False( client.savenetfile() );
            Assert.Equal( "アップロードするファイルが大きすぎます", client.errorMsg );
            Assert.False( File.Exists( Path.Combine( m_strDir, "large.ang" ) ) );
            // The empty list shows that nothing was uploaded.
            Assert.True( client.getlistinfo() );
            Assert.Equal( 0, client.getlistcount() );
        }
        [Fact]
        public void IndexOutOfRange_IsRefused() {
            TBClient1 client = Registered( "SN-RANGE" );
            client.srcPath = WriteFile( "one.tbk", Sample( "範囲" ) );
            Assert.True( client.savenetfile(), client.errorMsg );
            Assert.True( client.getlistinfo(), client.errorMsg );
            client.dstPath = Path.Combine( m_strDir, "out.tbk" );

            // With one saved file, only index 0 is valid.
            Assert.False( client.restornetfile( 1 ) );
            Assert.Equal( "復元ファイルの指定が無効です", client.errorMsg );
            Assert.False( client.deletenetfile( -1 ) );
            Assert.Equal( "削除ファイルの指定が無効です", client.errorMsg );
            // getliststruct gives "" for an index past the list and for a type outside 1 to 5, and
            // the count stays 1.
            Assert.Equal( "", client.getliststruct( 1, 3 ) );
            Assert.Equal( "", client.getliststruct( 0, 6 ) );
            Assert.Equal( 1, client.getlistcount() );
        }
        #endregion
    }
}
