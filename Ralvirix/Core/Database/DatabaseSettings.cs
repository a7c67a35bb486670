namespace Ralvirix.Core.Database
{
    public class DatabaseSettings
    {
        public string DbServer { get; set; }

        /// <summary>
        /// 3050 is Firebird's default port. It stays when the DB section sets no port.
        /// </summary>
        public int DbPort { get; set; } = 3050;

        public string DbUser { get; set; }

        public string DbPwd { get; set; }
    }
}
