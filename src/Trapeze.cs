using System.Drawing.Drawing2D;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using SelvaRen.Annotations;
using SelvaRen.Bookmarks;
using SelvaRen.Notifications;
using MIVITIX.Logging;
using System.Drawing.Imaging;

namespace SelvaRen
{
}
