/*
 * Extension helpers that copy lists and stacks, fill arrays and remove values from a queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LiquidCompiler {
    public static class Extensions {
        public static List<T> Clone<T>(this List<T> list) {
            return new List<T>(list);
        }

        /// <summary>
        /// Stack.CopyTo writes top first; reversing puts the bottom first, so pushing in array
        /// order rebuilds the same top.
        /// </summary>
        public static Stack<T> Clone<T>(this Stack<T> stack) {
            var array = new T[stack.Count];
            stack.CopyTo(array, 0);
            Array.Reverse(array);
            return new Stack<T>(array);
        }

        public static void Fill<T>(this T[] array, T value) {
            for(int i = 0; i < array.Length; i++) {
                array[i] = value;
            }
        }

        /// <summary>
        /// Drops every item equal to value and re-enqueues the rest in their original order.
        /// </summary>
        public static void Remove<T>(this Queue<T> queue, T value) where T: IComparable<T> {
            var remaining = queue.Where(s => s.CompareTo(value) != 0).ToList();
            queue.Clear();
            foreach(var item in remaining) {
                queue.Enqueue(item);
            }
        }
    }
}
