/*
 * Paints a panel background from JPEG frames embedded in the assembly and decoded once into a
 * static cache shared by all panels. The image is scaled to cover the panel, then a dark vertical
 * gradient is laid over it. A separate helper turns on process DPI awareness and reports a
 * control's scale against 96 DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelbeTor {
    internal sealed class ScenePanel : Panel {
        /// <summary>
        /// Keyed by frame number; entries stay for the life of the process.
        /// </summary>
        private static Dictionary<int,Image> images=new Dictionary<int,Image>();
        public static Image Load(int frame) {
            if(!images.ContainsKey(frame)) {
                // Decode once per process. The stream is closed as soon as GDI+ has the bitmap.
                using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("frame"+frame+".jpg"))
                using(Image source=Image.FromStream(s))
                    images[frame]=new Bitmap(source);
            }
            return images[frame];
        }
        public int Frame=2; public bool Dim;
        public ScenePanel() { DoubleBuffered=true; }
        protected override void OnPaintBackground(PaintEventArgs e){ if(Width<=0||Height<=0)return;
            // Cover scaling uses the larger ratio, so a 400x400 image in an 800x600 panel gets
            // scale 2, is drawn at 800x800 and offset by -100 vertically, cropping top and bottom.
            Image img=Load(Frame); float sc=Math.Max((float)Width/img.Width,(float)Height/img.Height);
            int dw=(int)(img.Width*sc),dh=(int)(img.Height*sc); e.Graphics.DrawImage(img,(Width-dw)/2,(Height-dh)/2,dw,dh);
            // The overlay runs top to bottom (90 degrees), with alpha rising from 170 when Dim or
            // 40 otherwise to 235.
            using(LinearGradientBrush b=new LinearGradientBrush(ClientRectangle,Color.FromArgb(Dim?170:40,7,14,20),Color.FromArgb(235,8,18,29),90f)) e.Graphics.FillRectangle(b,ClientRectangle);
        }
    }
    internal static class DpiSupport {
        // Win10+ per-monitor-v2. Falls back to system DPI awareness on older systems.
        [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
        public static void Enable() { try{if(!SetProcessDpiAwarenessContext(new IntPtr(-4)))SetProcessDPIAware();}catch(EntryPointNotFoundException){SetProcessDPIAware();} }
        public static float Scale(Control c){
            // A DPI of 144 gives 1.5; a zero result or a missing entry point falls back to the
            // Graphics DpiX value.
            try{uint d=GetDpiForWindow(c.Handle); if(d>0)return d/96f;}catch(EntryPointNotFoundException){}
            using(Graphics g=c.CreateGraphics()) return g.DpiX/96f;
        }
    }
}
