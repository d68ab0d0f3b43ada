/*
 * Holds the app version, an update base address, and the round rules the form reads: rows per
 * round and countdown seconds.
 */
namespace HistoryQuiz
{
    // 版本与题库规则集中在这里
    public static class AppInfo
    {
        public const string Version = "1.0.1";
        public const string UpdateBase = "https://history-quiz.example/";
        public const int Rows = 5;           // 每轮行数（左右各一列时间）
        public const int Seconds = 40;       // 倒计时
        public const int NoRepeatRounds = 5;
    }
}
