/*
 * Exposes a location's display name, icon image and Iso3Code for binding.
 */
using System.Windows.Media;

namespace LanriNia.ViewModels;

interface ILocationViewModel
{
    string Name { get; }

    ImageSource Icon { get; }

    string Iso3Code { get; }
}
