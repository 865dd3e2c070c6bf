/*
 * Finds a running window whose title equals WindowTitle and posts it a registered custom message
 * asking it to show its main window. MutexName is only declared here, and any failure ends the
 * call silently.
 */
using System;
using System.Runtime.InteropServices;

namespace pc2.Services;

internal static class SingleInstance
{
    public const string MutexName = @"Local\N-Dashboard_SingleInstance";
    public const string WindowTitle = "N-Dashboard";
    public const string ActivateMessageName = "N-Dashboard_SingleInstance_ShowMainWindow";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint RegisterWindowMessage(string lpString);

    // 按窗口标题查找已运行的实例，并向其发送自定义窗口消息，请其显示主窗口。
    public static void ActivateExistingInstance()
    {
        try
        {
            IntPtr hwnd = FindWindow(null, WindowTitle);
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            // RegisterWindowMessage returns the same id for the same string in every process, so
            // the receiving instance can recognise this message by registering the same name.
            uint msg = RegisterWindowMessage(ActivateMessageName);
            // PostMessage queues the message without waiting for the target, and its result is not
            // checked.
            PostMessage(hwnd, msg, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // 无法激活时静默退出，不影响主流程
        }
    }
}
