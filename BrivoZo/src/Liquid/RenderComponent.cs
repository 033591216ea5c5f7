/*
 * Render component kinds; None is zero, then values follow in declared order.
 */
namespace BrivoZo.Liquid
{
	public enum RenderComponent
	{
		None = 0,
		RealTime,
		DisplayList,
		Bitmap,
		Framebuffer
	} 
}
