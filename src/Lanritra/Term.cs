/*
 * Declares Term, a byte-sized enumeration with five values in order: Day, Week, Month, Year and
 * Unlimited.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using Forms=System.Windows.Forms;
using IOPath=System.IO.Path;

namespace Lanritra;

internal enum Term:byte{Day,Week,Month,Year,Unlimited}
