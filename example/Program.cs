// TBNetlib の呼び出し例: ITBClient の呼び出し元と同じ順にジョブを呼び、結果と errorMsg を表示する
using System;
using TBNetlib;

namespace TBNetlibExample {
    class Program {
        static int Main( String[] args ) {
            // The arguments are softcode, productID, serialNo, accessPass, comnisID and the backup
            // file path.
            if( args.Length != 6 ) {
                Console.WriteLine( "usage: dotnet run --project example -- <softcode> <productID> <serialNo> <accessPass> <comnisID> <file>" );
                return 1;
            }
            ITBClient client = new TBClient1();
            client.softcode = args[ 0 ];
            client.productID = args[ 1 ];
            client.serialNo = args[ 2 ];
            client.accessPass = args[ 3 ];

            // Each call is evaluated as an argument before Print reads errorMsg, so the message
            // shown belongs to that call.
            Print( client, "regacount( " + args[ 4 ] + " )", client.regacount( args[ 4 ] ) );
            Print( client, "getenddate()", client.getenddate() );
            client.srcPath = args[ 5 ];
            Print( client, "savenetfile()", client.savenetfile() );
            // getlistinfo fetches the list that getlistcount and getliststruct read.
            Print( client, "getlistinfo()", client.getlistinfo() );

            int nCount = client.getlistcount();
            String[] types = { "uniqueKey", "fileLength", "fileName", "saveTime", "encryPass" };
            for( int nI = 0; nI < nCount; nI++ ) {
                // Types 1 to 5 select a list field, and nType - 1 turns that into an index into
                // types.
                for( int nType = 1; nType <= 5; nType++ )
                    Console.WriteLine( "  [" + nI + "] " + types[ nType - 1 ] + ": " + client.getliststruct( nI, nType ) );
            }

            // With an empty list nLast is -1. The tests show deletenetfile refusing -1 with an
            // error message.
            int nLast = nCount - 1;
            // The restored copy goes beside the source under a new name, so the original file is
            // not overwritten.
            client.dstPath = args[ 5 ] + ".restored";
            Print( client, "restornetfile( " + nLast + " )", client.restornetfile( nLast ) );
            Print( client, "deletenetfile( " + nLast + " )", client.deletenetfile( nLast ) );
            return 0;
        }
        // 呼び出し、結果、errorMsg を表示
        static void Print( ITBClient client, String strCall, Object result ) {
            Console.WriteLine( strCall + " -> " + result + " / errorMsg: " + client.errorMsg );
        }
    }
}
