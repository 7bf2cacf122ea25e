/*
 * Centers a dialog over an owner form by searching the current thread's windows after
 * construction. The constructor queues TryCenter with BeginInvoke so it runs after messages
 * already waiting. TryCenter enumerates the thread's windows with CenterWindow as the callback,
 * and queues itself again until a window is moved. Dispose sets the shared attempts counter to -1,
 * which stops any queued try.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Ixvanor.Utilities;

namespace f
{
    using RuntimeGuard=ap.gv;
    using StringTable=ao.gn;

    /// <summary>提供将对话框自动居中于 <see cref="T:System.Windows.Forms.Form"/> 的机制。</summary>
    internal class DialogCenterer:IDisposable
    {
        /// <summary>关联的 <see cref="T:System.Windows.Forms.Form"/>。</summary>
        readonly Form owner;

        /// <summary>此对象生存期中执行自动移动代码的次数 -1 为释放状态。</summary>
        int attempts;

        /// <summary>初始化 <see cref="T:f.DialogCenterer"/> 类的新实例。</summary>
        /// <param name="owner">参数 owner 是对话框要居中于其上的 <see cref="T:System.Windows.Forms.Form"/>。</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DialogCenterer(Form owner)
        {
            RuntimeGuard.eit();
            this.owner=owner;
            owner.BeginInvoke(new MethodInvoker(TryCenter));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            //释放自动移动机制。
            attempts=-1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryCenter()
        {
            if (attempts<0) {
                return; //已释放
            }
            var d=new WinApi.EnumThreadWndProc(CenterWindow);
            // Win32 returns false when the callback stops the enumeration, and also when the
            // thread has no windows.
            if (!WinApi.EnumThreadWindows(WinApi.GetCurrentThreadId(), d, IntPtr.Zero))
            {
                return; //已找到并移动窗口
            }
            // Attempts runs from 0 up to 10, so TryCenter runs at most ten times in all.
            if ((++attempts)<10)
            {
                owner.BeginInvoke(new MethodInvoker(TryCenter));
                //尚未找到对话框，继续尝试。
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CenterWindow(IntPtr hWnd, IntPtr lParam)
        {
            Rectangle bounds=new Rectangle();
            // When efy(232) is true, the class check is skipped and bounds stays empty at the
            // origin, so a 200-wide window gets x = -100.
            if (StringTable.efy(232)) {
            } else {
                var className=new StringBuilder(260);
                WinApi.GetClassName(hWnd, className, className.Capacity);
                if (className.ToString()!=StringTable.ega(14364)) {
                    return true; //不是目标窗口类
                }
                bounds=new Rectangle(owner.Location, owner.Size);
            }
            //窗口类型合法。
            WinApi.RECT ret;
            WinApi.GetWindowRect(hWnd, out ret);
            // With the owner at (100,100), sized 800x600, and a 200x100 window: x =
            // 100+(800-200)/2 = 400 and y = 100+(600-100)/2 = 350.
            WinApi.MoveWindow(hWnd, bounds.Left+(bounds.Width-ret.Right+ret.Left)/2,
                              bounds.Top+(bounds.Height-ret.Bottom+ret.Top)/2, ret.Right-ret.Left,
                              ret.Bottom-ret.Top, true); //将窗口居中于关联窗体
            // Returning false ends the enumeration after the first matching window.
            return false;
        }
    }
}
