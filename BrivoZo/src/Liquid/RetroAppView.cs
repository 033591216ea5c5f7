#region Using directives


using BrivoZo.Exec;

#endregion // Using directives

namespace BrivoZo.Liquid
{
  #region RetroAppView

  /// <summary>
  /// A View with a border around it.
  /// </summary>
  public class RetroAppView : View
  {
    #region Instance Variables

    /// <summary>
    /// Either an AppKit or RetroApp. Tells AppView how to handle and draw the View.
    /// </summary>
    protected AppKit appKit;

    /// <summary>
    /// The application's dynamically created bitmap (i.e. frame).
    /// </summary>
    protected Bitmap bitmap;

    /// <summary>
    /// Used to display the bitmap as a sprite.
    /// </summary>
    protected Sprite sprite;

    #endregion // Instance Variables

    #region Constructor, et al.

    /// <summary>
    /// Constructor. 
    /// </summary>
    /// <param name="sandbox">The BrivoZo's Sandbox.</param>
    /// <param name="id">The thread-safe process ID assigned by the BrivoZo's Sandbox.</param>
    public RetroAppView(Sandbox sandbox, int id) : base(sandbox, id) { }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string Inspect()
    {
      int w = !isScrollView ? this.width : this.documentWidth;
      int h = !isScrollView ? this.height : this.documentHeight;

      return string.Format("RetroAppView (Size: {0}x{1})", w, h);
    }

    /// <summary>
    /// Constructor method. Used to chain constructors. Sets the size of the Window. Makes the 
    /// Window a scroll parent view of its default size. Reset the window a regular container.
    /// </summary>
    /// <param name="width">The width of the Window.</param>
    /// <param name="height">The height of the Window.</param>
    public void Constructor(int width, int height)
    {
      base.Constructor(width, height);

      // Border and background colours both start at 0.
      SetBorderColor(0x00000000);
      SetBackgroundColor(0x00000000);

      // appKit stays null when the owning process is not an AppKit, and renderChildren depends on
      // it.
      appKit = process as AppKit;
    }

    #endregion // Constructor, et al.

    #region Internal and External Functions

    #region Drawing Functions

    /// <summary>
    /// Creates a sprite bitmap for a retro (used by layers).
    /// </summary>
    /// <param name="width">The width.</param>
    /// <param name="height">The height.</param>
    /// <param name="snap">if set to <c>true</c> snap.</param>
    /// <returns>Returns the address of the bitmap.</returns>
    public Bitmap CreateBitmap(int width, int height, bool snap = false)
    {
      // Each call frees the previous bitmap and sprite, so a bitmap returned earlier must not be
      // used after the next call.
      sandbox.ObjectPool.Free(bitmap);
      bitmap = null;
      sandbox.ObjectPool.Free(sprite);
      sprite = null;

      bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
      sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
      sprite.Show();
      sprite.Center();

      // Snap scales the sprite to fill the view. Example: a 320x200 bitmap in a 640x400 view
      // scales by 2.0 on both axes; unequal ratios stretch it.
      if (snap)
        sprite.Scale((double)this.width / (double)width, (double)this.height / (double)height);

      return bitmap;
    }

    /// <summary>
    /// Renders this instance.
    /// </summary>
    /// <param name="gl">Graphic context of the front end.</param>
    /// <remarks>
    /// Ths sprite doesn't follow the normal organization of render. There is no need
    /// to set the depthLink elements.
    /// </remarks>
    protected override void render(Ortho gl)
    {
      base.render(gl);

      // Drawn after base rendering so the bitmap lies above the view's own background.
      if (sprite != null)
        sprite.VRender(sprite.LiquidClass, gl);
    }

    /// <summary>
    /// Renders this instance's children.
    /// </summary>
    /// <param name="gl">Graphic context of the front end.</param>
    protected override void renderChildren(Ortho gl)
    {
      gl.PushMatrix();

      if (!isLocked)
        gl.Translate(x1 - xOffset, y1 - yOffset);
      else
        gl.Translate(x1, y1);

      if (appKit != null)
        sandbox.ObjectTrees.RenderChildren(appKit.ThisId, gl);

      gl.PopMatrix();
    }

    #endregion // Drawing Functions

    #endregion // Internal and External Functions

    #region Inherited Overrides

    /// <summary>
    /// Shutdowns this instance.
    /// </summary>
    protected override void shutdown()
    {
      sandbox.ObjectPool.Free(bitmap);
      bitmap = null;

      sandbox.ObjectPool.Free(sprite);
      sprite = null;

      base.shutdown();

      appKit = null;
    }

    #endregion // Inherited Overrides
  }

  #endregion // RetroAppView
}
