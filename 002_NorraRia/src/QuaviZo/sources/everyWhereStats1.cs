/*
 * Holds a set of client settings as strings: screen orientation, cache update delay, video player
 * and render options, WebSocket switches and server, and nine user variables numbered 0 to 8. All
 * start empty, and nothing here parses or checks them.
 */
using System;
using System.Web;


namespace QuaviZo.sources
{
    public class everyWhereStats1
    {
        public String ScreenOrientation = "";
        public String CacheUpdateDelay = "";
        public String StreamExoplayer = "";
        public String DisableExoplayer = "";
        public String VideoRenderMode = "";
        public String DisableWebSocket = "";
        public String EnableWebSocketServer = "";
        public String WebSocketServer = "";
        public String UserVariable0 = "";
        public String UserVariable1 = "";
        public String UserVariable2 = "";
        public String UserVariable3 = "";
        public String UserVariable4 = "";
        public String UserVariable5 = "";
        public String UserVariable6 = "";
        public String UserVariable7 = "";
        public String UserVariable8 = "";
    }
}
