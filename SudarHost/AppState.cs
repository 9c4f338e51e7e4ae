/*
 * Single shared instance holding the application mode, which starts as prodTest.
 */
namespace SudarHost
{
    public class AppState
    {
        public enum Mode { normal, prodTest };

        public Mode mode;

        private AppState()
        {
            mode = Mode.prodTest;
        }

        public static AppState instance = new AppState();
    }
}
