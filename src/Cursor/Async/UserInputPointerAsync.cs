using System.Threading.Tasks;

namespace QuasaTec.Cursor.Async
{
    /// <summary>
    /// UserInputPointer's calls, each run as a task.
    /// </summary>
    public static class UserInputPointerAsync
    {
        public static Task Move(int x, int y, bool multipleScreen) => Task.Run(() => UserInputPointer.Move(x, y, multipleScreen));

        public static Task MoveCenter() => Task.Run(UserInputPointer.MoveCenter);

        public static Task DoMouseClick() => Task.Run(UserInputPointer.DoMouseClick);

        public static Task DoMouseRClick() => Task.Run(UserInputPointer.DoMouseRClick);

        public static Task LeftClick() => Task.Run(UserInputPointer.LeftClick);

        public static Task RightClick() => Task.Run(UserInputPointer.RightClick);

        public static Task LeftClickDown() => Task.Run(UserInputPointer.LeftClickDown);

        public static Task LeftClickUp() => Task.Run(UserInputPointer.LeftClickUp);

        public static Task ScrollUp() => Task.Run(UserInputPointer.ScrollUp);

        public static Task ScrollDown() => Task.Run(UserInputPointer.ScrollDown);

        public static Task<UserInputPointer.POINT> GetCursorPosAsync() => Task.Run(() =>
        {
            UserInputPointer.GetCursorPos(out UserInputPointer.POINT point);
            return point;
        });
    }
}
