namespace JalveRel.Metric
{
    /// <summary>
    /// 错误
    /// </summary>
	public class Error
	{
        /// <summary>
        /// 异常类名称
        /// </summary>
		public string ClassName
		{
			get;
			set;
		}

        /// <summary>
        /// 错误消息
        /// </summary>
		public string Message
		{
			get;
			set;
		}

        /// <summary>
        /// 异常栈
        /// </summary>
		public string Stack
		{
			// None of these setters validate, so any value, null included, is stored unchanged.
			get;
			set;
		}
	}
}
