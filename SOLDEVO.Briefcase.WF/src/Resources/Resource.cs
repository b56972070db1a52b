namespace SOLDEVO.Briefcase.WF.Resources
{
    /// <summary>
    /// Строки ресурса Resource.resx: шаблоны XSLT письма о коллизии
    /// </summary>
    public class Resource
    {
        private static readonly System.Resources.ResourceManager Manager =
            new System.Resources.ResourceManager("SOLDEVO.Briefcase.WF.Resources.Resource", typeof(Resource).Assembly);

        /// <summary>
        /// XSLT текста (HTML) письма о коллизии; вход - Message.xml запроса (или пустой root), параметры - поля CollisionInfo
        /// </summary>
        public static string Collision { get { return Manager.GetString("Collision"); } }

        /// <summary>
        /// XSLT темы письма о коллизии (параметры CollisionType, ChiefFio)
        /// </summary>
        public static string CollisionSubject { get { return Manager.GetString("CollisionSubject"); } }
    }
}
