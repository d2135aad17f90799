// Stand-in for nopCommerce's Nop.Core.Configuration: the marker of a settings class.
namespace Nop.Core.Configuration;

public interface ISettings
{
}
