using System;

namespace TORREBEX.WPF.Update
{
    /// <summary>
    /// Carries a numeric code and a text of its own. The base Message is left at its default.
    /// </summary>
    public class UpgradeException : Exception
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeException"/> class.
        /// </summary>
        /// <param name="errorNo">The error no.</param>
        /// <param name="errorInfo">The error info.</param>
        public UpgradeException(int errorNo, string errorInfo)
        {
            ErrorNo = errorNo;
            ErrorInfo = errorInfo;
        }

        /// <summary>
        /// Gets or sets the error no.
        /// </summary>
        /// <value>
        /// The error no.
        /// </value>
        public int ErrorNo { get; set; }
        /// <summary>
        /// Gets or sets the error info.
        /// </summary>
        /// <value>
        /// The error info.
        /// </value>
        public string ErrorInfo { get; set; }

        /// <summary>
        /// Toes the short string.
        /// </summary>
        /// <returns></returns>
        public string ToShortString()
        {
            // Code 3 with "timeout" gives "[3] timeout".
            return string.Format("[{0}] {1}", ErrorNo, ErrorInfo);
        }
    }
}
