/*
 * Declares P/Invoke bindings for Win32 GDI and user32, WGL context management, fixed-function
 * OpenGL 1.x and GLU, along with the enum values and pixel format struct those calls take. A
 * window is prepared by getting its device context with GetDC, choosing and applying a pixel
 * format described by PIXELFORMATDESCRIPTOR, then creating a rendering context with
 * wglCreateContext and making it current. Every gl* call acts on the context current on the
 * calling thread. Frames are shown with SwapBuffers, and teardown runs in reverse: wglMakeCurrent
 * with a zero context, wglDeleteContext, then ReleaseDC.
 */
using System;
using System.Runtime.InteropServices;

namespace CPod.App.Gl
{
    internal static class Gl
    {
        /// <summary>
        /// opengl32.dll exports both the gl* drawing functions and the wgl* context functions, so
        /// both groups bind through this name.
        /// </summary>
        private const string OpenGl = "opengl32.dll";
        private const string Gdi = "gdi32.dll";
        private const string User = "user32.dll";

        /// <summary>
        /// Returns the index of the closest supported format to the descriptor, or 0 if none
        /// matches; that index, not the descriptor, is what SetPixelFormat applies.
        /// </summary>
        [DllImport(Gdi)]
        public static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR ppfd);

        /// <summary>
        /// A window's pixel format can be set only once, so this must run before wglCreateContext,
        /// and the format cannot be changed later for the same window.
        /// </summary>
        [DllImport(Gdi)]
        public static extern bool SetPixelFormat(IntPtr hdc, int format, ref PIXELFORMATDESCRIPTOR ppfd);

        [DllImport(Gdi)]
        public static extern bool SwapBuffers(IntPtr hdc);

        [DllImport(User)]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport(User)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// Returns IntPtr.Zero on failure; the device context must already have its pixel format
        /// set.
        /// </summary>
        [DllImport(OpenGl)]
        public static extern IntPtr wglCreateContext(IntPtr hdc);

        [DllImport(OpenGl)]
        public static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

        [DllImport(OpenGl)]
        public static extern bool wglDeleteContext(IntPtr hglrc);

        [DllImport(OpenGl)]
        public static extern void glViewport(int x, int y, int width, int height);

        [DllImport(OpenGl)]
        public static extern void glClear(uint mask);

        [DllImport(OpenGl)]
        public static extern void glClearColor(float r, float g, float b, float a);

        [DllImport(OpenGl)]
        public static extern void glEnable(uint cap);

        [DllImport(OpenGl)]
        public static extern void glDisable(uint cap);

        [DllImport(OpenGl)]
        public static extern void glMatrixMode(uint mode);

        [DllImport(OpenGl)]
        public static extern void glLoadIdentity();

        /// <summary>
        /// Multiplies the current matrix, so glMatrixMode(GL_PROJECTION) and glLoadIdentity
        /// normally come first, or the new frustum compounds with the old one.
        /// </summary>
        [DllImport(OpenGl)]
        public static extern void glFrustum(double l, double r, double b, double t, double n, double f);

        [DllImport(OpenGl)]
        public static extern void glTranslated(double x, double y, double z);

        [DllImport(OpenGl)]
        public static extern void glRotated(double angle, double x, double y, double z);

        [DllImport(OpenGl)]
        public static extern void glFrontFace(uint mode);

        [DllImport(OpenGl)]
        public static extern void glScaled(double x, double y, double z);

        [DllImport(OpenGl)]
        public static extern void glBegin(uint mode);

        [DllImport(OpenGl)]
        public static extern void glEnd();

        [DllImport(OpenGl)]
        public static extern void glVertex3f(float x, float y, float z);

        [DllImport(OpenGl)]
        public static extern void glPointSize(float size);

        // Textures (1.0 fixed-function)
        [DllImport(OpenGl)]
        public static extern void glTexCoord2f(float s, float t);

        [DllImport(OpenGl)]
        public static extern void glColor3f(float r, float g, float b);

        /// <summary>
        /// The array must hold at least n elements; the generated texture names are written back
        /// into it.
        /// </summary>
        [DllImport(OpenGl)]
        public static extern void glGenTextures(int n, [Out] uint[] textures);

        [DllImport(OpenGl)]
        public static extern void glDeleteTextures(int n, [In] uint[] textures);

        [DllImport(OpenGl)]
        public static extern void glBindTexture(uint target, uint texture);

        [DllImport(OpenGl)]
        public static extern void glTexParameteri(uint target, uint pname, int param);

        [DllImport(OpenGl)]
        public static extern void glPixelStorei(uint pname, int param);

        [DllImport(OpenGl)]
        public static extern void glShadeModel(uint mode);

        [DllImport(OpenGl)]
        public static extern void glPolygonMode(uint face, uint mode);

        [DllImport(OpenGl)]
        public static extern void glFinish();

        [DllImport(OpenGl)]
        public static extern IntPtr glGetString(uint name);

        // Screenshot support
        [DllImport(OpenGl)]
        public static extern void glReadBuffer(uint mode);

        /// <summary>
        /// The buffer must fit every row after padding to GL_PACK_ALIGNMENT, which defaults to 4: a
        /// 3-pixel-wide GL_RGB/GL_UNSIGNED_BYTE row takes 9 bytes but occupies 12.
        /// </summary>
        [DllImport(OpenGl)]
        public static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, byte[] pixels);

        /// <summary>
        /// Passed to glReadBuffer so that glReadPixels reads the displayed buffer, which is the
        /// image last presented by SwapBuffers, rather than the back buffer being drawn.
        /// </summary>
        public const uint GL_FRONT = 0x0404;

        /// <summary>
        /// THIS METHOD IS IN THE OPENGL LIBRARY, NOT THE GDI LIBRARY!
        /// </summary>
        [DllImport(OpenGl)]
        public static extern void glTexImage2D(
            uint target,
            int level,
            int internalFormat,
            int width,
            int height,
            int border,
            uint format,
            uint type,
            byte[] pixels);

        // Bitmap text (wglUseFontBitmaps + glCallLists)
        [DllImport(OpenGl, CharSet = CharSet.Ansi)]
        public static extern bool wglUseFontBitmapsA(IntPtr hdc, uint first, uint count, uint listBase);

        /// <summary>
        /// Reserves range consecutive display-list names and returns the first of them; a return of
        /// 0 means none could be reserved.
        /// </summary>
        [DllImport(OpenGl)]
        public static extern uint glGenLists(int range);

        [DllImport(OpenGl)]
        public static extern void glDeleteLists(uint list, int range);

        [DllImport(OpenGl)]
        public static extern void glListBase(uint listBase);

        /// <summary>
        /// With type GL_UNSIGNED_BYTE, each byte is added to the list base set by glListBase; with
        /// base 1000, the byte 65 calls list 1065.
        /// </summary>
        [DllImport(OpenGl)]
        public static extern void glCallLists(int n, uint type, byte[] lists);

        [DllImport(OpenGl)]
        public static extern void glRasterPos2i(int x, int y);

        [DllImport(OpenGl)]
        public static extern void glOrtho(double l, double r, double b, double t, double n, double f);

        [DllImport(OpenGl)]
        public static extern void glPushMatrix();

        [DllImport(OpenGl)]
        public static extern void glPopMatrix();

        /// <summary>
        /// Returns the object previously selected into the device context, which has to be selected
        /// back before the new object is passed to DeleteObject.
        /// </summary>
        [DllImport(Gdi)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport(Gdi)]
        public static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Scales the image to power-of-two sizes if needed and uploads every mipmap level, as a
        /// GL_LINEAR_MIPMAP_LINEAR minifying filter requires; returns 0 on success, otherwise a GLU
        /// error code.
        /// </summary>
        [DllImport("glu32.dll")]
        public static extern int gluBuild2DMipmaps(
            uint target,
            int components,
            int width,
            int height,
            uint format,
            uint type,
            byte[] data);

        public static string GetString(uint name)
        {
            var p = glGetString(name);
            // A null pointer is mapped to an empty string, so callers can log or compare the
            // result without checking for null.
            if (p == IntPtr.Zero)
                return "";
            return Marshal.PtrToStringAnsi(p) ?? "";
        }

        /// <summary>
        /// Sequential layout mirrors the Win32 struct field by field, so the field order and types
        /// must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PIXELFORMATDESCRIPTOR
        {
            /// <summary>
            /// Must be set to the struct's marshalled size, 40 bytes, before the struct is passed
            /// to ChoosePixelFormat.
            /// </summary>
            public ushort nSize;
            public ushort nVersion;
            public uint dwFlags;
            public byte iPixelType;
            public byte cColorBits;
            public byte cRedBits;
            public byte cRedShift;
            public byte cGreenBits;
            public byte cGreenShift;
            public byte cBlueBits;
            public byte cBlueShift;
            public byte cAlphaBits;
            public byte cAlphaShift;
            public byte cAccumBits;
            public byte cAccumRedBits;
            public byte cAccumGreenBits;
            public byte cAccumBlueBits;
            public byte cAccumAlphaBits;
            public byte cDepthBits;
            public byte cStencilBits;
            public byte cAuxBuffers;
            public byte iLayerType;
            public byte bReserved;
            public uint dwLayerMask;
            public uint dwVisibleMask;
            public uint dwDamageMask;
        }

        /// <summary>
        /// Combined with OR for glClear: color plus depth gives 0x4100.
        /// </summary>
        public const uint GL_COLOR_BUFFER_BIT = 0x00004000;
        public const uint GL_DEPTH_BUFFER_BIT = 0x00000100;
        public const uint GL_DEPTH_TEST = 0x0B71;
        public const uint GL_CULL_FACE = 0x0B44;
        public const uint GL_CW = 0x0900;
        public const uint GL_TEXTURE_2D = 0x0DE1;
        public const uint GL_TRIANGLES = 0x0004;
        public const uint GL_LINE_LOOP = 0x0002;
        public const uint GL_POINTS = 0x0000;
        public const uint GL_PROJECTION = 0x1701;
        public const uint GL_MODELVIEW = 0x1700;
        public const uint GL_RGB = 0x1907;
        public const uint GL_UNSIGNED_BYTE = 0x1401;
        public const uint GL_TEXTURE_MIN_FILTER = 0x2801;
        public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        public const uint GL_TEXTURE_WRAP_S = 0x2802;
        public const uint GL_TEXTURE_WRAP_T = 0x2803;
        public const uint GL_LINEAR = 0x2601;
        public const uint GL_LINEAR_MIPMAP_LINEAR = 0x2703;
        public const uint GL_REPEAT = 0x2901;
        public const uint GL_SMOOTH = 0x1D01;
        public const uint GL_FLAT = 0x1D00;
        public const uint GL_LIGHTING = 0x0B50;
        public const uint GL_BACK = 0x0405;
        public const uint GL_FRONT_AND_BACK = 0x0408;
        public const uint GL_FILL = 0x1B02;
        public const uint GL_LINE = 0x1B01;
        /// <summary>
        /// Used with glPixelStorei; setting it to 1 removes row padding, since a 5-pixel GL_RGB row
        /// holds 15 bytes but the default alignment of 4 expects 16.
        /// </summary>
        public const uint GL_UNPACK_ALIGNMENT = 0x0CF5;
        public const uint GL_MULTISAMPLE = 0x809D;

        public const uint GL_VENDOR = 0x1F00;
        public const uint GL_RENDERER = 0x1F01;
        public const uint GL_VERSION = 0x1F02;

        /// <summary>
        /// OR-ed into dwFlags: window plus OpenGL plus double buffering gives 0x25.
        /// </summary>
        public const uint PFD_DRAW_TO_WINDOW = 0x00000004;
        public const uint PFD_SUPPORT_OPENGL = 0x00000020;
        public const uint PFD_DOUBLEBUFFER = 0x00000001;
        /// <summary>
        /// Both are zero, so a zero-initialized descriptor already requests RGBA pixels on the main
        /// plane.
        /// </summary>
        public const byte PFD_TYPE_RGBA = 0;
        public const byte PFD_MAIN_PLANE = 0;
    }
}
