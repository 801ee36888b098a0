/*
 * Holds a startup coroutine until two things happen: the hotfix code check and the resource update
 * have both finished, and the update panel has closed. It gives up waiting when a deadline passes.
 * It starts both checks and opens the panel, then polls once per frame. Growing download bytes
 * push the deadline back, and on timeout the panel is force-hidden so login can continue.
 */
using System.Collections;
using UnityEngine;

namespace HunterNet
{
    // 启动热更门：登录界面出现之前，先等热更代码检查 + 资源更新两路结束。
    // 死线 timeoutSec 秒（默认 15 秒）后放行：那是“判断耗时过长”的体验兜底。
    // 资源下载字节仍在增长时会顺延死线，避免大资源下载被超时打断。
    // 不论结果如何都会放行，不会整个游戏打不开。
    public static class HotfixStartupGate
    {
        public static IEnumerator WaitGate(float timeoutSec = 15f)
        {
            // 先显式拉起两路判断，确保本场景一定开始检查。
            // 网络或热更异常时以下 Gate 仍会在登录入口之前超时放行。
            HotfixBootstrap.BeginCheck();
            AssetBootstrapper.Begin();
            HotfixUpdatePanel.ShowGate();

            // Unscaled time is used, so a zero timeScale cannot stall the deadline. For example, a
            // start at 100 s with 15 s gives 115 s, and bytes rising at 110 s move the deadline to
            // 125 s.
            float deadline = Time.unscaledTime + timeoutSec;
            long lastDownloadBytes = HotfixUpdatePanel.DownloadedBytes;
            bool extendedByDownload = false;
            while (true)
            {
                // 检查 + 潜在下载都结束，面板关闭后 → 放行。
                // 资源失败时面板显示失败原因与重试按钮，约 5 秒后自行关闭，同样等它关闭。
                if (HotfixUpdatePanel.IsSettled)
                {
                    // Passing needs both flags, so a missing panel never counts as settled, and
                    // the loop then runs until the deadline.
                    if (HotfixUpdatePanel.IsClosed)
                        yield break;
                }

                // 下载字节增长 → 续命死线（大资源下载时不应被几秒超时打断）
                long dl = HotfixUpdatePanel.DownloadedBytes;
                if (dl > lastDownloadBytes)
                {
                    lastDownloadBytes = dl;
                    deadline = Time.unscaledTime + timeoutSec;
                    if (!extendedByDownload)
                    {
                        extendedByDownload = true;
                        Debug.Log("[Res] 资源下载中：热更门暂停超时计时，下载完成后才放行登录");
                    }
                }
                if (Time.unscaledTime >= deadline)
                    break;
                yield return null;
            }
            // 兜底：超时后隐藏面板放行。
            HotfixUpdatePanel.HideGate(true);
        }
    }
}
