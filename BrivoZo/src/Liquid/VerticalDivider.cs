/*
 * A vertical bar that reports drags and can be collapsed with a double click. A press records the
 * bar's position and the mouse position. While moving is set, interrupt broadcasts the mouse's
 * horizontal distance from the press point; the bar does not move itself, and a listener can
 * position it, for example with ReturnMove. Releasing stops the reports. A double click flips the
 * collapsed state and disables dragging while collapsed.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {
    public class VerticalDivider : GraphicElement {
        protected bool draggable;
        protected bool isCollapsed;
        /// <summary>
        /// length is the drawn height of the bar and thickness its drawn width.
        /// </summary>
        protected int length;
        protected int thickness;
        protected bool moving;
        protected int dragStartX, dragStartY;
        protected int clickedX, clickedY;

        public bool IsCollapsed {
            get {
                return isCollapsed;
            }
        }
        public int Thickness {
            get {
                return thickness;
            }
        }

        public VerticalDivider(Sandbox sandbox, int id) : base(sandbox, id) {

        }

        public override string Inspect() {
            return "VerticalDivider";
        }

        /// <summary>
        /// Starts expanded and draggable; length and thickness set only the drawn size here.
        /// </summary>
        public void Constructor(int length, int thickness) {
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
        /// dragStartY is the position recorded at the last mouse down, so before any press it is 0.
        /// </summary>
        public void ForceMove(int x) {
            Move(x, dragStartY);
        }
        /// <summary>
        /// dx is measured from the dragStartX recorded at mouse down, so a cumulative drag distance
        /// can be passed on each call without adding up.
        /// </summary>
        public void ReturnMove(int dx) {
            // Example: with dragStartX 200, passing a dividerMoved value of 30 moves the bar to x
            // 230 at the recorded y.
            Move(dragStartX + dx, dragStartY);
        }

        public void SetLength(int length) {
            this.length = length;
        }

        public override void onMouseDown(Object from, Object to, int region) {
            if (to == this) {
                if (draggable) {
                    moving = true;
                    dragStartX = GetAttribute("x-position").CastToInt();
                    dragStartY = GetAttribute("y-position").CastToInt();
                    clickedX = Input.MouseXPosition;
                    clickedY = Input.MouseYPosition;
                    BroadcastEvent("dividerMove");
                }

                return;
            }

            base.onMouseDown(from, to, region);
        }
        public override void onMouseUp(Object from, Object to, int region) {
            if (to == this) {
                if (draggable) {
                    moving = false;
                }

                return;
            }

            base.onMouseUp(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region) {
            if (to == this) {
                // Order matters: draggable takes the old collapsed flag, so collapsing disables
                // dragging and expanding enables it again.
                draggable = isCollapsed;
                isCollapsed = !isCollapsed;
                if (isCollapsed) {
                    BroadcastEvent("dividerCollapsed");
                }
                else {
                    BroadcastEvent("dividerExpanded");
                }

                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        protected override void interrupt(int deltaTime) {
            base.interrupt(deltaTime);

            if (moving) {
                // dx is measured from the mouse x at the press, so it is the total drag so far,
                // not the change since the last call. For example, pressed at 120 and now at 95
                // gives -25.
                int dx = Input.MouseXPosition - clickedX;
                BroadcastEvent("dividerMoved", string.Format("{0}", dx));
            }
        }

        protected override void render(Ortho gl) {
            uint hoverNoClickColor = 0xFFD0D0D0;
            uint hoverClickColor = 0xFFF0F0F0;
            uint backgroundColor = 0xFFB0B0B0;

            int regionNumber = GetHoverRegion;

            // Pressed wins, then hover over region 0, and otherwise the plain fill.
            gl.Ink = IsClicked ? hoverClickColor : IsHoverOnly && regionNumber == 0 ? hoverNoClickColor : backgroundColor;
            gl.RectangleFill(0, 0, thickness - 1, length - 1);
            gl.Ink = ColorTypes.White.CastToUInt();
            // Handle circle at the bar's centre: thickness 8 and length 100 give centre (4, 50)
            // and radius 3.
            gl.CircleFill(thickness / 2, length / 2, thickness / 2 - 1);
            gl.Ink = ColorTypes.Black.CastToUInt();
            gl.Circle(thickness / 2, length / 2, thickness / 2 - 1);
        }
    }
}
