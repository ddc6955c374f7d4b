/*
 * Runs a small HTTP server on HttpListener that hands every incoming request to one
 * caller-supplied responder function. InitHttpService registers the URL prefix, starts the
 * listener and starts a background loop that waits for requests and passes each to its own thread
 * pool work item. Stop ends listening, which also ends that loop.
 */
using System;
using System.Net;
using System.Threading;

namespace Brimero {
    internal class HttpController {
        public HttpListener Listener = new HttpListener();
        private Func< HttpListenerContext , HttpListenerContext> _responderMethod;

        public void InitHttpService( string url, Func< HttpListenerContext , HttpListenerContext> method ) {
            if ( !HttpListener.IsSupported )
                throw new NotSupportedException( "Needs Windows XP SP2, Server 2003 or later." );

            // The prefix has to be added before Start.
            Listener.Prefixes.Add( url );
            _responderMethod = method;
            Listener.Start();

            // The accept loop runs on a pool thread, so InitHttpService returns right after
            // starting the listener.
            ThreadPool.QueueUserWorkItem( new WaitCallback( ( o ) =>
               {
                   try {
                       while ( Listener.IsListening ) {
                           ThreadPool.QueueUserWorkItem( new WaitCallback( ( c ) =>
                           {

                               HttpListenerContext ctx = c as HttpListenerContext;
                               try {
                                   try {
                                       // The responder gets the context and returns the context
                                       // whose output stream is then closed; if it returns null,
                                       // nothing is closed.
                                       ctx = _responderMethod( ctx );

                                   } catch ( Exception ex ) {
                                       Output.WriteLine( "Error: " + ex.Message );
                                   }
                               } finally {
                                   // Runs even when the responder throws, so the client's response
                                   // is still ended.
                                   ctx?.Response.OutputStream.Close();
                               }
                           } ) , Listener.GetContext() );
                       }
                   } catch ( Exception ex ) {
                       // After Stop, the blocked GetContext throws, and the loop ends here with a
                       // logged message.
                       Output.WriteLine( "Error: " + ex.Message );
                   }
               } ) );
            Output.WriteLine( "Webserver running... Press Enter to close server..." );
        }

        public void Stop() {
            Listener.Stop();
            Output.WriteLine( "Webserver stopped..." );
        }
    }
}
