/*
 * Implements a draggable horizontal bar that reports drags as events instead of moving itself. A
 * press on it records its own position and the mouse position and broadcasts dividerMove. While
 * moving is set, each interrupt broadcasts dividerMoved with the vertical mouse offset from the
 * press, and a listener can answer with ReturnMove or ForceMove to reposition it. A double-click
 * toggles a collapsed state that also switches dragging off and on.
 */
using BrivoZo.Sprockets;
using System;
using System.Linq;

namespace BrivoZo.Liquid
{
    public class HorizontalDivider : GraphicElement
    {
        protected bool draggable;
        protected bool isCollapsed;
        protected int length;
        protected int thickness;
        protected bool moving;
        /// <summary>
        /// dragStartX and dragStartY hold the divider's position and clickedX and clickedY the mouse
        /// position, all captured at mouse down. They stay 0 until the first press.
        /// </summary>
        protected int dragStartX;
        protected int dragStartY;
        protected int clickedX;
        protected int clickedY;

        public bool IsCollapsed
        {
            get => isCollapsed;
        }

        public int Thickness
        {
            get => thickness;
        }

        public HorizontalDivider(Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "HorizontalDivider";
        }

        public void Constructor(int length, int thickness)
        {
            Constructor();
            draggable = true;
            isCollapsed = false;
            this.length = length;
            this.thickness = thickness;
            acceptDoubleClick = true;
            RegisterEvent("dividerMove");
            RegisterEvent("dividerMoved");
            RegisterEvent("dividerCollapsed");
            RegisterEvent("dividerExpanded");
        }

        /// <summary>
        /// Both move methods keep the x captured at the last press, so the divider travels only
        /// vertically; before any press that x is 0.
        /// </summary>
        public void ForceMove(int y)
        {
            Move(dragStartX, y);
        }

        /// <summary>
        /// Example: pressed at y 300, a dividerMoved value of -20 passed here moves the divider to
        /// y 280.
        /// </summary>
        public void ReturnMove(int dy)
        {
            Move(dragStartX, dragStartY + dy);
        }

        public void SetLength(int length)
        {
            this.length = length;
        }

        public override void onMouseDown(Object from, Object to, int region)
        {
            if (to == this)
            {
                if (draggable)
                {
                    moving = true;
                    dragStartX = GetAttribute("x-position").CastToInt();
                    dragStartY = GetAttribute("y-position").CastToInt();
                    clickedX = Input.MouseXPosition;
                    clickedY = Input.MouseYPosition;
                    BroadcastEvent("dividerMove", "");
                }
                return;
            }
            base.onMouseDown(from, to, region);
        }

        public override void onMouseUp(Object from, Object to, int region)
        {
            if (to == this)
            {
                if (draggable)
                    moving = false;
                return;
            }
            base.onMouseUp(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (to == this)
            {
                // This is read before the toggle. Collapsing (isCollapsed false to true) sets
                // draggable false and expanding sets it true, so a collapsed divider ignores
                // presses.
                draggable = isCollapsed;
                isCollapsed = !isCollapsed;
                if (isCollapsed)
                    BroadcastEvent("dividerCollapsed", "");
                else
                    BroadcastEvent("dividerExpanded", "");
                return;
            }
            base.onDoubleClicked(from, to, region);
        }

        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);
            if (moving)
            {
                // dy is measured from the press, not from the previous tick, so a mouse held 30
                // pixels below its press point reports "30" on every tick until release.
                int dy = Input.MouseYPosition - clickedY;
                BroadcastEvent("dividerMoved", $"{dy}");
            }
        }

        protected override void render(Ortho gl)
        {
            uint normalColor = 0xFFB0B0B0;
            uint hoverColor = 0xFFD0D0D0;
            uint pressedColor = 0xFFF0F0F0;
            int region = GetHoverRegion;
            // Pressed beats hover, and hover counts only in region 0. The knob sits mid-bar with
            // radius thickness / 2 - 1: length 200 and thickness 8 give centre (100, 4) and radius
            // 3.
            gl.Ink = IsClicked ? pressedColor : (IsHoverOnly && region == 0 ? hoverColor : normalColor);
            gl.RectangleFill(0, 0, length - 1, thickness - 1);
            gl.Ink = 0xFFFFFFFF;
            gl.CircleFill(length / 2, thickness / 2, thickness / 2 - 1);
            gl.Ink = 0xFF000000;
            gl.Circle(length / 2, thickness / 2, thickness / 2 - 1);
        }
    }
}
