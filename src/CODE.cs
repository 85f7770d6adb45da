/*
 * Integer result codes returned by QyLed and its TCP server, grouped by tens digit: 1x server
 * open/close, 2x card online state, 3x play-list send outcome, 4x empty input.
 */
namespace QyLedHelper
{
    public class CODE
    {
        public const int TCPSERVER_SUCCESS = 11;
        public const int TCPSERVER_FAIL = 12;
        public const int TCPSERVER_REPEAT = 13;
        public const int TCPSERVER_UNOPEN = 14;

        public const int LEDCARD_ONLINE = 21;
        public const int LEDCARD_OFFLINE = 22;

        public const int PLAYLIST_SUCCESS = 31;
        public const int PLAYLIST_TIMEOUT = 32;
        public const int PLAYLIST_UNKNOW = 33;

        public const int MATERIALLIST_EMPTY = 41;
        public const int MATERIAL_EMPTY = 42;
    }
}
