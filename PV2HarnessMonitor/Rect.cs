using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Text;

public struct Rect {
    /// <summary>
    ///     <para>
    ///       Specifies the x-coordinate of the upper-left corner of the rectangle.
    ///     </para>
    /// </summary>
    public int left;

    /// <summary>
    ///     <para>
    ///       Specifies the y-coordinate of the upper-left corner of the rectangle.
    ///     </para>
    /// </summary>
    public int top;

    /// <summary>
    ///     <para>
    ///       Specifies the x-coordinate of the lower-right corner of the rectangle.
    ///     </para>
    /// </summary>
    public int right;

    /// <summary>
    ///     <para>
    ///       Specifies the y-coordinate of the lower-right corner of the rectangle.
    ///     </para>
    /// </summary>
    public int bottom;

    public override string ToString() {
        StringBuilder sb = new StringBuilder("Rect: ");
        sb.Append(left + " " + top + " " + right + " " + bottom);
        return sb.ToString();
    }
    public int Width {
        get {
            return right - left;
        }
    }
    public int Height {
        get {
            return bottom - top;
        }
    }
}
