#region Using directives


using BrivoZo.Exec;

#endregion // Using directives

namespace BrivoZo.Liquid
{
  #region AppView

  /// <summary>
  /// A View with a border around it.
  /// </summary>
  public class AppView : View
  {
    #region Instance Variables

    /// <summary>
    /// Either an AppKit or RetroApp. Tells AppView how to handle and draw the View.
    /// </summary>
    protected AppKit appKit;

    #endregion // Instance Variables

    #region Constructor, et al.

    /// <summary>
    /// Constructor. 
    /// </summary>
    /// <param name="sandbox">The BrivoZo's Sandbox.</param>
    /// <param name="id">The thread-safe process ID assigned by the BrivoZo's Sandbox.</param>
    public AppView(Sandbox sandbox, int id) : base(sandbox, id) { }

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

      return string.Format("AppView (Size: {0}x{1})", w, h);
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
    /// Renders this instance's children.
    /// </summary>
    /// <param name="gl">Graphic context of the front end.</param>
    protected override void renderChildren(Ortho gl)
    {
      gl.PushMatrix();

      // Unless the view is locked, children shift by the scroll offsets; a locked view draws them
      // at its origin.
      if (!isLocked)
        gl.Translate(x1 - xOffset, y1 - yOffset);
      else
        gl.Translate(x1, y1);

      // Renders the children of the owning process, not those of this view.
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
      base.shutdown();

      appKit = null;
    }

    #endregion // Inherited Overrides
  }

  #endregion // AppView
}
