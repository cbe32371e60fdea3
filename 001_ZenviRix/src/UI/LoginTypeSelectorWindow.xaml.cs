/*
 * Window that records which authentication type the user picks and then closes. AuthenticationType
 * stays null unless a command parameter of that enum type arrives, so callers can treat null as
 * "no choice made".
 */
using System.Windows;
using System.Windows.Input;
using ZenviRix.Authentication;

namespace ZenviRix.UI;

public partial class LoginTypeSelectorWindow
{
    private RelayCommand _selectLoginMethodCommand;

    public LoginTypeSelectorWindow() =>
        InitializeComponent();

    public AuthenticationType? AuthenticationType { get; set; } =
        null;

    public ICommand SelectLoginMethodCommand =>
        _selectLoginMethodCommand ??= new RelayCommand(SelectLoginMethod,
            obj => true);

    private void SelectLoginMethod(object obj)
    {
        // A parameter of any other type is ignored, and the window stays open.
        if (obj is not AuthenticationType authenticationType)
            return;

        AuthenticationType = authenticationType;

        Close();
    }
}
