/*
 * Placeholders for the members no file of the first commit holds yet. Each throws until the issue
 * that fills it writes it for real beside its callers and removes it here.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialHttpScheduler { }
        public sealed partial class OfficialLoginRecovery { }
        public sealed partial class PatentWindow : Window
        {
        }
    }
}
