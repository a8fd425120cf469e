/*
 * Defines the step that closes a repeat loop by setting its title and step type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using System.Diagnostics.CodeAnalysis;

namespace FuelCell5.ViewModels
{
    public class ExpRepeatEnd_DVM : ExpItem
    {
        public ExpRepeatEnd_DVM() : base("Repeat Loop End") //New
        {
            ExpType = eExpType.RepeatEnd;
        }
    }
}
