using System;
using System.IO;

namespace OBREVEL
{
    /// What a web page's script sends to the app, as Bridge.sendMsgToApp(name, json) names it
    /// (upper-cased).
    public enum JsSendName
    {
        PROJECT_LOADED,
        GO_BACK,
        INIT_LEARN_DATA,
        TRIAL,
        OPEN_SCANNER,
        SET_FLY_THROTTLE,
        SET_FLY_ROTATION,
        SET_FLY_FRONT_BACK,
        SET_FLY_LEFT_RIGHT,
        SET_FLY_FRONT_BACK_TUNE,
        SET_FLY_LEFT_RIGHT_TUNE,
        SET_FLY_TAKE_OFF,
        SET_FLY_LAND,
        SAVE_PROJECT,
        DELETE_PROJECT,
        SEND_STOP,
        SET_FLY_TURN_AROUND,
        SET_CROSS_KEY_DIR,
        LOG,
        ADJUST,
        FORCE_STOP,
        RESET_PASSED,
    }

    /// What a web page's script asks of the app; the answer goes to the script function it names
    /// as its callback.
    public enum JsGetName
    {
        LOAD_PROJECT,
        LOAD_MINE_PROJECTS,
    }

    /// The one argument a script function of the page gets: {"data": ...}.
    public class CallJsArg
    {
        public object data;

        public CallJsArg(object args) => data = args;
    }

    /// A saved project as the page lists it: its name and when it was saved (ms since 1970).
    public class ProjectFile
    {
        public string name;
        public long time;

        public static ProjectFile Create(FileInfo file) => new ProjectFile
        {
            name = Path.GetFileNameWithoutExtension(file.Name),
            time = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
        };

        public override string ToString() => name;
    }
}
