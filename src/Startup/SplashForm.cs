/*
 * Shows a borderless, topmost, layered splash window that never paints through the normal paint
 * path: each frame is composed in bitmaps and handed to SplashWindowEffects.Present.
 * RebuildForMetrics renders the unchanging parts (character art and brand) into staticSurface at
 * twice the DPI scale whenever the handle is created or the DPI changes. Present lays the live
 * status or download panel over that surface and downsamples the result to the window size. The
 * reveal timer moves Loading to Status after 900 ms and starts the 80 ms animation timer that
 * advances phase. BeginUpdateDownload and EndUpdateDownload bracket a download panel whose
 * self-drawn cancel button works by mouse, keyboard and an accessibility tree.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bribetro.LostArkManager.Download;

namespace Bribetro.LostArkManager.Startup {
    internal sealed class SplashForm : Form {
        private const int StatusRevealMs=900;
        private const int WmDpiChanged=0x02E0;
        private const int WsExLayered=0x00080000;
        private const int WsExToolWindow=0x00000080;
        private const uint EventObjectReorder=0x8004;
        private const uint EventObjectFocus=0x8005;
        private const uint EventObjectStateChange=0x800A;
        /// <summary>
        /// Child id 1 in the NotifyWinEvent calls below addresses the cancel button, the only
        /// accessible child of this client object.
        /// </summary>
        private const int ClientObjectId=-4;
        private readonly Timer reveal=new Timer();
        private readonly Timer animation=new Timer();
        private SplashMode mode=SplashMode.Loading;
        private string status="正在准备管理器…";
        private bool statusRevealed;
        private bool cancelVisible;
        private bool cancelHot;
        private EventHandler cancelHandler;
        private int phase;
        /// <summary>
        /// Negative means indeterminate: the download bar then draws a sweeping segment instead of
        /// a filled portion.
        /// </summary>
        private double progress=-1;
        private int actualDpi=96;
        /// <summary>
        /// Holds the static layer at twice the physical client size, so Present can draw it
        /// unscaled into its equally oversized source bitmap.
        /// </summary>
        private Bitmap staticSurface;
        private Bitmap scaledCharacter;
        private Rectangle startupWorkingArea;
        /// <summary>
        /// Set while RebuildForMetrics runs, because its ClientSize and Location assignments raise
        /// events that would otherwise call Present on a half-built surface.
        /// </summary>
        private bool rebuilding;
        private bool cancelFocused,cancelPressed,cancelRequested,preparing;
        private long downloadedBytes,totalBytes;
        /// <summary>
        /// Sizes in 96-DPI units; they fall below 520×600 only when the working area is too small,
        /// and DX and DY derive layout offsets from the shortfall.
        /// </summary>
        private float logicalWidth=520f,logicalHeight=600f;
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]
        private static extern void NotifyWinEvent(uint kind,IntPtr hwnd,int objectId,int childId);
        internal SplashForm(){
            Text="BRIBETRO LOST ARK 管理器";
            FormBorderStyle=FormBorderStyle.None;
            ControlBox=false;
            MinimizeBox=false;
            MaximizeBox=false;
            ShowInTaskbar=false;
            TopMost=true;
            AutoScaleMode=AutoScaleMode.None;
            StartPosition=FormStartPosition.Manual;
            ClientSize=new Size(520,600);
            SetStyle(ControlStyles.Selectable,true);
            reveal.Interval=StatusRevealMs;
            // One-shot: the timer stops itself, so the panel is revealed once, and Loading becomes
            // Status unless an update download already switched the mode.
            reveal.Tick+=delegate{
                reveal.Stop();
                statusRevealed=true;
                if(mode==SplashMode.Loading)mode=SplashMode.Status;
                animation.Start();
                Present();
            };
            animation.Interval=80;
            // phase runs 0..79, so the sweeping bar crosses its track once every 80 ticks, about
            // 6.4 seconds.
            animation.Tick+=delegate{phase=(phase+1)%80;Present();};
        }
internal Rectangle StartupWorkingArea{get{return startupWorkingArea;}}
internal int ActualDpi{get{return actualDpi;}}
/// <summary>
/// At 144 DPI ScaleFactor is 1.5 and RasterScale 3, the supersampled drawing scale.
/// </summary>
private float ScaleFactor{get{return actualDpi/96f;}}
private float RasterScale{get{return ScaleFactor*2f;}}
/// <summary>
/// DX is half the width shortfall, centring content; DY is the full height shortfall, so
/// bottom-anchored elements move up as the window shrinks.
/// </summary>
private float DX{get{return (logicalWidth-520f)/2f;}}
private float DY{get{return logicalHeight-600f;}}
/// <summary>
/// The layered style is needed for per-pixel alpha frames; the tool-window style keeps the splash
/// out of Alt+Tab.
/// </summary>
protected override CreateParams CreateParams{get{CreateParams cp=base.CreateParams;cp.ExStyle|=WsExLayered|WsExToolWindow;return cp;}}
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);RebuildSurface(true);}
/// <summary>
/// The reveal delay starts counting only once the window is actually shown.
/// </summary>
protected override void OnShown(EventArgs e){base.OnShown(e);Present();reveal.Start();}
protected override void OnLocationChanged(EventArgs e){base.OnLocationChanged(e);if(IsHandleCreated && !rebuilding && staticSurface!=null)Present();}
protected override void WndProc(ref Message m){
    // The base handler runs first, then the surface is rebuilt without recentring, so the window
    // keeps its current position.
    if(m.Msg==WmDpiChanged){
        base.WndProc(ref m);
        RebuildSurface(false);
        return;
    }
    base.WndProc(ref m);
}
private void RebuildSurface(bool center){
    if(!IsHandleCreated || IsDisposed)return;
    RebuildForMetrics(SplashDpi.Read(this),Screen.FromHandle(Handle).WorkingArea,center);
}
private void RebuildForMetrics(int dpi,Rectangle area,bool center){
    if(rebuilding || !IsHandleCreated || IsDisposed)return;
    rebuilding=true;
    try{
        // A floor of 48 keeps ScaleFactor at 0.5 or more, so the divisions below cannot blow up on
        // a zero or bogus DPI.
        actualDpi=Math.Max(48,dpi);
        startupWorkingArea=area;
        // Example: a 1280×720 area at 144 DPI gives min(520, 1272/1.5) = 520 and min(600, 712/1.5)
        // ≈ 474.67, so DY ≈ −125.33 and the client becomes 780×712.
        logicalWidth=Math.Min(520f,Math.Max(1f,(startupWorkingArea.Width-8)/ScaleFactor));
        logicalHeight=Math.Min(600f,Math.Max(1f,(startupWorkingArea.Height-8)/ScaleFactor));
        Size physicalSize=new Size(
            (int)Math.Round(logicalWidth*ScaleFactor),
            (int)Math.Round(logicalHeight*ScaleFactor)
        );
        // Centring is used only on first creation; on DPI change the current Left and Top are kept
        // and only the resulting location from SplashDpi.Clamp is applied.
        ClientSize=physicalSize;Rectangle bounds=new Rectangle(
            center
                ? startupWorkingArea.Left+(startupWorkingArea.Width-physicalSize.Width)/2
                : Left,
            center
                ? startupWorkingArea.Top+(startupWorkingArea.Height-physicalSize.Height)/2
                : Top,
            physicalSize.Width,
            physicalSize.Height
        );
        Location=SplashDpi.Clamp(bounds,startupWorkingArea).Location;
        Bitmap rebuilt=new Bitmap(
            physicalSize.Width*2,
            physicalSize.Height*2,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb
        );Bitmap rebuiltCharacter=null;
        try{
        // The 425-unit character loses height one-for-one with the height shortfall; with DY ≈
        // −125.33 it is ≈ 299.67 high and ≈ 267.9 wide, keeping the 380:425 ratio.
        float characterHeight=Math.Max(
            0f,
            Math.Min(425f,425f+DY)
        );
        float characterWidth=characterHeight*380f/425f;
        // When the window is too narrow, width is capped at 12 units of margin per side and height
        // recomputed to keep the same ratio.
        if(characterWidth>logicalWidth-24f){
            characterWidth=logicalWidth-24f;
            characterHeight=characterWidth*425f/380f;
        }
        Rectangle sourceCrop;
        // A shortfall of 425 units or more leaves no room, so rebuiltCharacter stays null and no
        // character is drawn.
        if(characterHeight>0){
            rebuiltCharacter=new Bitmap(
                Math.Max(1,(int)Math.Round(characterWidth*RasterScale)),
                Math.Max(1,(int)Math.Round(characterHeight*RasterScale)),
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb
            );
            using(Graphics characterGraphics=Graphics.FromImage(rebuiltCharacter)){
                SplashDrawing.Configure(characterGraphics);
                characterGraphics.Clear(Color.Transparent);
                // The 570×637.5 source region is scaled straight into the raster-sized character
                // bitmap, so later compositing can draw it unscaled.
                characterGraphics.DrawImage(
                    SplashCharacterArt.Resolve(out sourceCrop),
                    new RectangleF(0,0,rebuiltCharacter.Width,rebuiltCharacter.Height),
                    new RectangleF(0f,0f,570f,637.5f),
                    GraphicsUnit.Pixel
                );
            }
        }

using(Graphics graphics=Graphics.FromImage(rebuilt)){
            SplashDrawing.Configure(graphics);graphics.Clear(Color.Transparent);
// Placed in pixels: centred inside a 380-unit slot starting at 112+DX logical units, and one
// logical unit down from the top.
if(rebuiltCharacter!=null)graphics.DrawImageUnscaled(
    rebuiltCharacter,
    (int)Math.Round((
        112f+DX
        +(380f-characterWidth)/2f
    )*RasterScale),
    (int)Math.Round(RasterScale)
);
// After this transform Brand works in logical units; its x offset never goes below −53 however
// narrow the window.
graphics.ScaleTransform(RasterScale,RasterScale);
            SplashDrawing.Brand(graphics,Math.Max(-53f,DX),DY);
        }
        // New bitmaps are installed before the old ones are disposed, and the locals are nulled so
        // the finally block disposes only bitmaps left over when drawing threw.
        Bitmap previous=staticSurface;
        staticSurface=rebuilt;
        rebuilt=null;
        if(previous!=null)previous.Dispose();
        previous=scaledCharacter;
        scaledCharacter=rebuiltCharacter;
        rebuiltCharacter=null;
        if(previous!=null)previous.Dispose();
        }
        finally{if(rebuilt!=null)rebuilt.Dispose();if(rebuiltCharacter!=null)rebuiltCharacter.Dispose();}
    }
    finally{rebuilding=false;}
    // Called after rebuilding is cleared, because Present returns early while the flag is set.
    Present();
}
internal void SetStatus(string value){
    if(IsDisposed)return;
    if(InvokeRequired){BeginInvoke(new Action<string>(SetStatus),value);return;}
    status=value??string.Empty;
    // In update mode a status beginning with the cancelling prefix is treated as a cancel request,
    // which replaces the text with its own fixed message.
    if(mode==SplashMode.Update && status.StartsWith("正在取消更新",StringComparison.Ordinal)){MarkCancelRequested();return;}
    Present();
}
internal void SetProgress(double value){
    if(IsDisposed)return;
    if(InvokeRequired){BeginInvoke(new Action<double>(SetProgress),value);return;}
    // The clamp to 0..1 means this setter can never bring back the indeterminate −1 state.
    progress=Math.Max(0,Math.Min(1,value));
    Present();
}
/// <summary>
/// Resets counters and arms the cancel button with the given handler; unlike the setters it does
/// not marshal to the UI thread.
/// </summary>
internal void BeginUpdateDownload(EventHandler cancel){
    mode=SplashMode.Update;
    progress=0;
    downloadedBytes=totalBytes=0;
    cancelRequested=preparing=false;
    cancelFocused=false;
    cancelHandler=cancel;
    cancelVisible=true;
    CancelTreeChanged();
    Present();
}
/// <summary>
/// Switches to the preparing stage: the button is hidden, mouse capture released and the handler
/// dropped, which makes CancelAvailable false.
/// </summary>
internal void HideUpdateCancel(){
    preparing=true;
    cancelVisible=false;
    cancelHot=false;
    cancelFocused=false;
    cancelPressed=false;
    Capture=false;
    cancelHandler=null;
    CancelTreeChanged();
    Present();
}
internal void EndUpdateDownload(){
    // Falls back to Status only if the reveal timer has already fired; otherwise the Loading look
    // continues until it does.
    mode=statusRevealed?SplashMode.Status:SplashMode.Loading;
    progress=-1;
    cancelVisible=false;
    cancelFocused=false;
    cancelPressed=false;
    preparing=false;
    cancelRequested=false;
    cancelHandler=null;
    CancelTreeChanged();
    Present();
}
/// <summary>
/// Download-panel geometry: left edge at least 8 units, width at most 404, text inset 17 units each
/// side; at full size the cancel button spans x 341..445.
/// </summary>
private float DownloadLeft{get{return Math.Max(8f,58f+DX);}}
private float DownloadWidth{get{return Math.Min(404f,logicalWidth-16f);}}
private float DownloadTextX{get{return DownloadLeft+17f;}}
private float DownloadRight{get{return DownloadLeft+DownloadWidth-17f;}}
private RectangleF CancelLogical{get{return new RectangleF(DownloadRight-104f,553f+DY,104f,30f);}}
/// <summary>
/// Converts the logical button to client pixels for hit testing; at 120 DPI its x of 341 becomes
/// 426.
/// </summary>
private Rectangle CancelRect{get{RectangleF logical=CancelLogical;return Rectangle.Round(new RectangleF(logical.X*ScaleFactor,logical.Y*ScaleFactor,logical.Width*ScaleFactor,logical.Height*ScaleFactor));}}
protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);bool value=CancelAvailable && CancelRect.Contains(e.Location);if(value!=cancelHot){cancelHot=value;Present();}}
protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);cancelHot=false;Present();}
/// <summary>
/// Capturing the mouse makes the matching MouseUp arrive even if the pointer leaves the window.
/// </summary>
protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left&&CancelAvailable&&CancelRect.Contains(e.Location)){FocusCancel();cancelPressed=true;Capture=true;Present();}}
        private void DrawStatus(Graphics g){
            // The plain status panel appears only after the reveal and never during an update
            // download.
            if(statusRevealed && mode!=SplashMode.Update){
                float left=Math.Max(8f,98f+DX),width=Math.Min(324f,logicalWidth-16f);
                SplashDrawing.Box(g,new RectangleF(left,511f+DY,width,52f),Color.FromArgb(246,SplashDrawing.Background));
                SplashDrawing.Text(g,status,left+18f,520f+DY,13f,SplashDrawing.TextColor,false);
                SplashDrawing.Box(g,new RectangleF(left+18f,549f+DY,width-36f,2f),SplashDrawing.Rail);
                // The 42-unit segment travels from left+18 to just under left+18+width−78 as phase
                // goes 0..79.
                SplashDrawing.Box(g,new RectangleF(left+18f+(phase/80f)*(width-78f),549f+DY,42f,2f),SplashDrawing.Progress);
            }
            if(mode==SplashMode.Update){
// The download panel waits for the reveal, but the cancel button below is drawn as soon as it is
// visible.
if(statusRevealed){
                    SplashDrawing.Box(g,new RectangleF(DownloadLeft,503f+DY,DownloadWidth,87f),Color.FromArgb(248,SplashDrawing.Background));
                    SplashDrawing.Text(g,preparing?"正在校验并准备更新…":cancelRequested?"正在取消更新…":"正在下载管理器更新",DownloadTextX,513f+DY,13f,SplashDrawing.TextColor,false);
                    if(!preparing && !cancelRequested && totalBytes>0){
                        // Floor, not rounding, so 0.999 shows 99% and 100% appears only at
                        // completion.
                        string percent=((int)Math.Floor(Math.Max(0,progress)*100)).ToString(System.Globalization.CultureInfo.InvariantCulture)+"%";
                        SplashDrawing.Text(g,percent,DownloadRight-SplashDrawing.Width(g,percent,13f,true),514f+DY,13f,SplashDrawing.Progress,false,true);
                    }
                    // An unknown total shows a dash instead of a size.
                    string text=preparing?"下载完成 · 准备交接更新程序":DownloadCacheEngine.FormatBytes(downloadedBytes)+" / "+(totalBytes>0?DownloadCacheEngine.FormatBytes(totalBytes):"—");
                    SplashDrawing.Text(g,text,DownloadTextX,561f+DY,12f,SplashDrawing.Secondary,false,!preparing);
                    float track=DownloadWidth-34f;
                    SplashDrawing.Box(g,new RectangleF(DownloadTextX,542f+DY,track,3f),SplashDrawing.Rail);
                    if(progress>=0)SplashDrawing.Box(g,new RectangleF(DownloadTextX,542f+DY,track*(float)Math.Max(0,progress),3f),SplashDrawing.Progress);
                    else SplashDrawing.Box(g,new RectangleF(DownloadTextX+(phase/80f)*(track-42f),542f+DY,42f,3f),SplashDrawing.Progress);
                }
                if(cancelVisible){
                    RectangleF r=CancelLogical;
                    SplashDrawing.Box(g,r,cancelPressed?SplashDrawing.Pressed:cancelHot?SplashDrawing.Hover:SplashDrawing.Background);
                    using(Pen pen=new Pen(SplashDrawing.Stroke))g.DrawRectangle(pen,r.X,r.Y,r.Width,r.Height);
                    SplashDrawing.Text(g,"取消更新",r.X+(r.Width-SplashDrawing.Width(g,"取消更新",13f,false))/2f,r.Y+7f,13f,cancelRequested?SplashDrawing.Muted:SplashDrawing.Secondary,false);
                    if(cancelFocused && CancelAvailable)using(Pen pen=new Pen(SplashDrawing.FocusColor,2f))g.DrawRectangle(pen,r.X-3f,r.Y-3f,r.Width+6f,r.Height+6f);
                }
            }
        }

/// <summary>
/// Composes at twice the window size: the static layer at its native scale, then the status drawn
/// in logical units through RasterScale, then the result is downsampled to Width×Height and
/// uploaded; a failed upload throws.
/// </summary>
private void Present(){
    if(!IsHandleCreated || IsDisposed || rebuilding || staticSurface==null)return;
    using(Bitmap source=new Bitmap(
        Width*2,
        Height*2,
        System.Drawing.Imaging.PixelFormat.Format32bppPArgb
    )){
        using(Graphics raster=Graphics.FromImage(source)){
            SplashDrawing.Configure(raster);raster.Clear(Color.Transparent);
            raster.DrawImageUnscaled(staticSurface,0,0);
            raster.ScaleTransform(RasterScale,RasterScale);DrawStatus(raster);
        }
        using(Bitmap frame=new Bitmap(Width,Height,System.Drawing.Imaging.PixelFormat.Format32bppPArgb)){
            using(Graphics final=Graphics.FromImage(frame)){
                SplashDrawing.Configure(final);final.Clear(Color.Transparent);
                final.DrawImage(source,new Rectangle(0,0,Width,Height));
            }
            if(!SplashWindowEffects.Present(Handle,frame,Location))throw new InvalidOperationException("Splash layered surface upload failed");
        }
    }
}
protected override void Dispose(bool disposing){if(disposing){reveal.Stop();animation.Stop();reveal.Dispose();animation.Dispose();cancelHandler=null;if(staticSurface!=null){staticSurface.Dispose();staticSurface=null;}if(scaledCharacter!=null){scaledCharacter.Dispose();scaledCharacter=null;}}base.Dispose(disposing);}
/// <summary>
/// Every input path checks this before acting, so the button works only in update mode, while
/// visible, before a cancel request, with a handler and an undisposed form.
/// </summary>
private bool CancelAvailable{get{return mode==SplashMode.Update&&cancelVisible&&!cancelRequested&&cancelHandler!=null&&!IsDisposed;}}
/// <summary>
/// Tells accessibility clients that the client object's children were reordered and that the cancel
/// child's state changed.
/// </summary>
private void CancelTreeChanged(){if(IsHandleCreated){NotifyWinEvent(EventObjectReorder,Handle,ClientObjectId,0);NotifyWinEvent(EventObjectStateChange,Handle,ClientObjectId,1);}}
private void FocusCancel(){if(!CancelAvailable)return;Focus();cancelFocused=true;if(IsHandleCreated)NotifyWinEvent(EventObjectFocus,Handle,ClientObjectId,1);Present();}
/// <summary>
/// Copies the handler and marks the request before calling it, so any repeated click or keystroke
/// meanwhile finds CancelAvailable false.
/// </summary>
private void InvokeCancel(){if(IsDisposed)return;if(InvokeRequired){BeginInvoke(new Action(InvokeCancel));return;}if(!CancelAvailable)return;EventHandler handler=cancelHandler;MarkCancelRequested();handler(this,EventArgs.Empty);}
private void MarkCancelRequested(){cancelRequested=true;cancelFocused=false;cancelPressed=false;cancelHot=false;status="正在取消更新…";CancelTreeChanged();Present();}
internal void SetDownloadProgress(long done,long total){
    if(IsDisposed)return;
    if(InvokeRequired){BeginInvoke(new Action<long,long>(SetDownloadProgress),done,total);return;}
    // Progress reports arriving after preparing starts or cancel is requested are ignored, so the
    // panel text stays put.
    if(mode!=SplashMode.Update||preparing||cancelRequested)return;
    downloadedBytes=Math.Max(0,done);totalBytes=Math.Max(0,total);
    // Example: 3 MB of 4 MB gives 0.75; an unknown total of 0 gives −1 and the sweeping bar.
    progress=totalBytes>0?Math.Min(1,downloadedBytes/(double)totalBytes):-1;
    status="正在下载管理器更新";
    Present();
}
protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
    Keys key=keyData&Keys.KeyCode,modifiers=keyData&Keys.Modifiers;
    // With one focusable element, Tab and Shift+Tab both just focus the cancel button.
    if(key==Keys.Tab && (modifiers==Keys.None||modifiers==Keys.Shift) && CancelAvailable){FocusCancel();return true;}
    if((key==Keys.Return||key==Keys.Space)&&modifiers==Keys.None&&cancelFocused&&CancelAvailable){InvokeCancel();return true;}
    return base.ProcessCmdKey(ref msg,keyData);
}
protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);cancelFocused=false;cancelPressed=false;Present();}
/// <summary>
/// Cancel fires only for a left press that began on the button and is released over it; any other
/// release just repaints.
/// </summary>
protected override void OnMouseUp(MouseEventArgs e){
    base.OnMouseUp(e);
    bool activated=cancelPressed && e.Button==MouseButtons.Left && CancelRect.Contains(e.Location);
    cancelPressed=false;
    Capture=false;
    if(activated)InvokeCancel();else Present();
}
protected override AccessibleObject CreateAccessibilityInstance(){return new SplashAccessibleObject(this);}
/// <summary>
/// Exposes the form as a window with the cancel button as its only child, which exists only while
/// the button is visible in update mode.
/// </summary>
private sealed class SplashAccessibleObject:ControlAccessibleObject{
    private readonly SplashForm form;
    private readonly CancelAccessibleObject cancel;
    internal SplashAccessibleObject(SplashForm owner):base(owner){form=owner;cancel=new CancelAccessibleObject(owner,this);}
    public override AccessibleRole Role{get{return AccessibleRole.Window;}}
    public override string Name{get{return "BRIBETRO LOST ARK 管理器启动";}set{}}
    public override int GetChildCount(){return form.cancelVisible && form.mode==SplashMode.Update ? 1 : 0;}
    public override AccessibleObject GetChild(int index){return index==0&&GetChildCount()==1?cancel:null;}
    public override AccessibleObject GetFocused(){return form.cancelFocused&&GetChildCount()==1?cancel:null;}
    public override AccessibleObject Navigate(AccessibleNavigation direction){return (direction==AccessibleNavigation.FirstChild||direction==AccessibleNavigation.LastChild)&&GetChildCount()==1?cancel:base.Navigate(direction);}
    public override AccessibleObject HitTest(int x,int y){return GetChildCount()==1&&cancel.Bounds.Contains(x,y)?cancel:base.HitTest(x,y);}
}
private sealed class CancelAccessibleObject:AccessibleObject{
    private readonly SplashForm form;
    private readonly AccessibleObject parent;
    internal CancelAccessibleObject(SplashForm owner,AccessibleObject parentObject){form=owner;parent=parentObject;}
    public override AccessibleObject Parent{get{return parent;}}
    public override string Name{get{return "取消更新";}set{}}
    public override string Description{get{return "请求取消管理器更新下载，等待下载器结束。";}}
    public override string DefaultAction{get{return "按下";}}
    public override AccessibleRole Role{get{return AccessibleRole.PushButton;}}
    /// <summary>
    /// Screen coordinates of the drawn button, or empty when it is not shown, which State reports
    /// as invisible.
    /// </summary>
    public override Rectangle Bounds{get{return form.IsDisposed||!form.IsHandleCreated||!form.cancelVisible||form.mode!=SplashMode.Update?Rectangle.Empty:form.RectangleToScreen(form.CancelRect);}}
    public override AccessibleStates State{get{if(Bounds.IsEmpty)return AccessibleStates.Unavailable|AccessibleStates.Invisible;if(!form.CancelAvailable)return AccessibleStates.Unavailable;return (form.cancelFocused?AccessibleStates.Focusable|AccessibleStates.Focused:AccessibleStates.Focusable);}}
    public override int GetChildCount(){return 0;}
    public override AccessibleObject GetFocused(){return form.cancelFocused?this:null;}
    public override AccessibleObject Navigate(AccessibleNavigation direction){return null;}
    public override void DoDefaultAction(){form.InvokeCancel();}
    public override void Select(AccessibleSelection flags){
        if((flags&AccessibleSelection.TakeFocus)==0||form.IsDisposed)return;
        // Accessibility clients may call from another thread, so focusing is posted to the UI
        // thread; DoDefaultAction relies on InvokeCancel marshalling itself.
        if(form.InvokeRequired){form.BeginInvoke(new Action(form.FocusCancel));return;}
        form.FocusCancel();
    }
}
    }
}
