/*
 * Prefixes each message with the type's name in brackets and sends it to Unity's console. Debug,
 * Verbose and Info share the normal level; Warn and Error use their own.
 */
using System;

namespace Blaze.Logging
{
    /// <summary>
    /// 日志：经 UnityEngine.Debug 输出，每行标上类型名
    /// </summary>
    public class Log
    {
        private readonly string mTag;

        public Log(Type type)
        {
            // For example, a Log for Bootstrap prefixes "[Bootstrap] ".
            mTag = "[" + type.Name + "] ";
        }

        public void Debug(string message)
        {
            UnityEngine.Debug.Log(mTag + message);
        }

        public void Verbose(string message)
        {
            UnityEngine.Debug.Log(mTag + message);
        }

        public void Info(string message)
        {
            UnityEngine.Debug.Log(mTag + message);
        }

        public void Warn(string message)
        {
            UnityEngine.Debug.LogWarning(mTag + message);
        }

        public void Error(string message)
        {
            UnityEngine.Debug.LogError(mTag + message);
        }
    }
}
