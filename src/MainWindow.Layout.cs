/*
 * Builds the launcher's main window entirely in code: its size, icon, shared styles and a layered
 * tree of background art, a header, the home and news views, a loading bar and a full-window
 * settings overlay. Each control that other code must reach is created through Named, which sets
 * its Name and registers it in one NameScope. InitializeComponent attaches that scope to the
 * window and completes it only after every builder has run. The read-only properties then resolve
 * controls through Find, which uses the calling property's own name as the lookup key. Views that
 * take turns (home and news, the eight settings panels) share one grid cell and start with all but
 * one hidden, so switching between them comes down to IsVisible.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace ValviRo.Launcher;

public sealed partial class MainWindow : Window
{
    private const string AssetRoot = "avares://ObroRen.Launcher/";

    /// <summary>
    /// Sets the window's size, keeping the minimum of 940x600 below the starting 1100x680, then its
    /// icon, background and styles. It then builds the root Grid, whose children all sit in one
    /// cell and are drawn in order, each later one on top: the map image, a tint Border whose 0x40
    /// alpha byte keeps it translucent, the 30-pixel-margined content grid with rows 118, * and
    /// Auto, and last the settings overlay. The name scope is attached and completed only after
    /// every builder has registered its controls, and until then every accessor below returns null.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        Width = 1100;
        Height = 680;
        MinWidth = 940;
        MinHeight = 600;
        Title = "ObroRen";
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetRoot + "Assets/obroren-logo.png")));
        Background = Solid(0xFF061821);

        AddStyles();

        Content = new Grid
        {
            Children =
            {
                new Image
                {
                    Source = LoadBitmap("Assets/empire-map-hero-v2.png"),
                    Stretch = Stretch.UniformToFill
                },
                new Border { Background = Solid(0x40031922) },
                new Grid
                {
                    Margin = new Thickness(30),
                    RowDefinitions = new RowDefinitions("118,*,Auto"),
                    Children =
                    {
                        BuildHeader(names),
                        BuildHomeContent(names),
                        BuildNewsContent(names),
                        BuildLoadingBar(names)
                    }
                },
                BuildSettingsOverlay(names)
            }
        };

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Each accessor passes its own property name to Find through CallerMemberName, so the property
    /// name must match the string given to Named exactly. For example, AccountMenuName finds the
    /// TextBlock that BuildHeader registers as "AccountMenuName". The lookup runs again on every
    /// access because nothing is cached.
    /// </summary>
    private TextBlock AccountMenuName => Find<TextBlock>();
    private TextBlock AccountMenuRole => Find<TextBlock>();
    private StackPanel AccountSwitcherList => Find<StackPanel>();
    private Button AccountButton => Find<Button>();
    private TextBlock AccountAvatarFallback => Find<TextBlock>();
    private Image AccountAvatar => Find<Image>();
    private TextBlock AccountNameText => Find<TextBlock>();
    private TextBlock AccountRoleText => Find<TextBlock>();
    private Button HomeTabButton => Find<Button>();
    private Button NewsTabButton => Find<Button>();
    private TextBlock ServerText => Find<TextBlock>();
    /// <summary>
    /// HomeContent and NewsContent are both placed in row 1 of the content grid, so whichever one
    /// is visible fills the same area.
    /// </summary>
    private Grid HomeContent => Find<Grid>();
    private StackPanel ConnectedPanel => Find<StackPanel>();
    private TextBlock PlayerNameText => Find<TextBlock>();
    private TextBlock StatusText => Find<TextBlock>();
    private Button PlayButton => Find<Button>();
    private Border NewsContent => Find<Border>();
    private StackPanel NewsList => Find<StackPanel>();
    /// <summary>
    /// LoadingBar sits in the Auto row 2 and starts hidden, so that row takes no height until the
    /// bar is shown.
    /// </summary>
    private Border LoadingBar => Find<Border>();
    private TextBlock LoadingStatusText => Find<TextBlock>();
    /// <summary>
    /// Range is 0 to 100, so Value reads directly as a percentage: a Value of 50 fills half the
    /// bar.
    /// </summary>
    private ProgressBar InstallProgress => Find<ProgressBar>();
    private TextBlock SettingsRamValue => Find<TextBlock>();
    /// <summary>
    /// Snaps to 1024 steps between 2048 and 16384; see BuildSettingsOverlay for the positions this
    /// gives.
    /// </summary>
    private Slider SettingsRamSlider => Find<Slider>();
    private TextBox SettingsInstallPath => Find<TextBox>();
    private TextBlock SettingsAccountName => Find<TextBlock>();
    private StackPanel SettingsAccountsList => Find<StackPanel>();
    private TextBlock SettingsResourcesStatus => Find<TextBlock>();
    private StackPanel SettingsResourcesList => Find<StackPanel>();
    private TextBlock SettingsShadersStatus => Find<TextBlock>();
    private StackPanel SettingsShadersList => Find<StackPanel>();
    private TextBlock SettingsScreenshotsStatus => Find<TextBlock>();
    private WrapPanel SettingsScreenshotsList => Find<WrapPanel>();
    /// <summary>
    /// SettingsOverlay is the root Grid's last child, so showing it covers everything else in the
    /// window.
    /// </summary>
    private Grid SettingsOverlay => Find<Grid>();

    /// <summary>
    /// FindControl searches the name scope attached to the window, and returns null when no control
    /// has that name or when the control is not a T. The ! only silences the nullable warning, so a
    /// name mismatch shows up later as a NullReferenceException at the first member access, not
    /// here. The same happens if an accessor is read before InitializeComponent has set the scope.
    /// </summary>
    private T Find<T>([CallerMemberName] string name = "") where T : Control => this.FindControl<T>(name)!;

    /// <summary>
    /// Registers window-wide styles that select controls by type and class. Class selectors are
    /// more specific than the plain Button rule, so their setters win over it. A value set directly
    /// on a control outranks any style setter. For example, PlayButton's local Padding of 42,14
    /// beats the "play" class's 34,16, and HomeTabButton's local Background beats the base
    /// transparent one.
    /// </summary>
    private void AddStyles()
    {
        // Base look for every Button: a fully transparent background (alpha byte 00) and no
        // border, so a plain button shows only its text until it is hovered.
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFC9E8EE)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10)),
                new Setter(TemplatedControl.FontSizeProperty, 12d)
            }
        });
        // The hover rule targets the ContentPresenter inside the button's template rather than the
        // Button itself. While the pointer is over any button, it paints that presenter's
        // background with a translucent white.
        Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Solid(0x35FFFFFF))
            }
        });
        // Style for buttons carrying the "login" class: a filled, bold button with its content
        // centred horizontally.
        Styles.Add(new Style(x => x.OfType<Button>().Class("login"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF68D625)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF071B12)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 13)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        // Style for the "play" class, which PlayButton carries. PlayButton overrides the padding
        // locally, so only the colours, weight, size and corner radius come from here.
        Styles.Add(new Style(x => x.OfType<Button>().Class("play"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF10BFE5)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF03171D)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Black),
                new Setter(TemplatedControl.FontSizeProperty, 15d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(22)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(34, 16))
            }
        });
        // Applies to every TextBox, including the read-only SettingsInstallPath.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xC2081C25)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFEAFBFF)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x66317889)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 11))
            }
        });
        // The "ghost" class gives a faint background and a thin border. Both "Ouvrir le dossier"
        // buttons use it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x141F3B46)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFB9D8DF)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x34586A73)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
            }
        });
        // The "primary" class shares its background and foreground values with "play", but it
        // keeps the base corner radius of 16 and font size of 12. The save, skin-profile and
        // add-account buttons in the settings overlay use it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF10BFE5)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF03171D)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Black),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 12))
            }
        });
        // Nav buttons stretch across the 260-pixel nav column with their text on the left. The
        // radius of 6 here replaces the base radius of 16.
        Styles.Add(new Style(x => x.OfType<Button>().Class("settingsNav"))
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 11)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFF4F4F6)),
                new Setter(TemplatedControl.FontSizeProperty, 14d)
            }
        });
        // This selector needs both classes on the same button. SettingsNav adds "active" only to
        // the button built with active set to true, which here is the General entry, and gives it
        // the highlighted background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("settingsNav").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF292A2F))
            }
        });
        // Card look shared by the settings cards. The two drop zones also use this class but set
        // BorderBrush locally, so their border colour overrides the one set here.
        Styles.Add(new Style(x => x.OfType<Border>().Class("settingsCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF101014)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF34343A)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Decorator.PaddingProperty, new Thickness(18))
            }
        });
    }

    /// <summary>
    /// Builds the row-0 header as a three-column grid (Auto, *, Auto): brand and account button on
    /// the left, tabs and server line in the centre, Paramètres button on the right. The account
    /// menu never sits directly in the tree; it is the content of the account button's Flyout. Its
    /// controls are still registered in the scope as they are constructed, so accessors such as
    /// AccountSwitcherList resolve even before the flyout has ever opened.
    /// </summary>
    private Grid BuildHeader(NameScope names)
    {
        // The account menu shows the name and role, an empty AccountSwitcherList to be filled with
        // accounts, then actions separated by dividers. The AddAccount handler is also wired to
        // the accounts panel in settings, and the Logout handler is also wired to the settings nav
        // column.
        var accountMenu = new Border
        {
            Background = Solid(0xFF071B24),
            CornerRadius = new CornerRadius(16),
            BorderBrush = Solid(0xFF365C67),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            MinWidth = 220,
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    Named(names, "AccountMenuName", new TextBlock
                    {
                        Text = "Joueur",
                        Foreground = Solid(0xFFF2FCFF),
                        FontSize = 14,
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(8, 5, 8, 0)
                    }),
                    Named(names, "AccountMenuRole", new TextBlock
                    {
                        Text = "Membre",
                        Foreground = Solid(0xFF68D625),
                        FontSize = 10,
                        Margin = new Thickness(8, 0, 8, 7)
                    }),
                    MenuDivider(),
                    new TextBlock
                    {
                        Text = "CHANGER DE COMPTE",
                        Foreground = Solid(0xFF668A94),
                        FontSize = 8,
                        FontWeight = FontWeight.Bold,
                        LetterSpacing = 1.2,
                        Margin = new Thickness(8, 5, 8, 2)
                    },
                    Named(names, "AccountSwitcherList", new StackPanel { Spacing = 3 }),
                    OnClick(new Button
                    {
                        Content = "＋ Ajouter un compte",
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Foreground = Solid(0xFF8BE6F8)
                    }, AddAccount),
                    MenuDivider(),
                    OnClick(new Button
                    {
                        Content = "Gérer mon profil et mon skin",
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }, OpenProfile),
                    OnClick(new Button
                    {
                        Content = "Accéder à la boutique",
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }, OpenShop),
                    MenuDivider(),
                    OnClick(new Button
                    {
                        Content = "Se déconnecter",
                        Foreground = Solid(0xFFE08C8C),
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }, Logout)
                }
            }
        };

        // The account button starts hidden, so the header shows only the brand until something
        // sets IsVisible. Clicking it opens the flyout, placed below the button and aligned to its
        // left edge.
        var accountButton = Named(names, "AccountButton", new Button
        {
            IsVisible = false,
            Padding = new Thickness(8, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Solid(0xA0061B24),
            CornerRadius = new CornerRadius(13),
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = accountMenu
            },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                Children =
                {
                    new Border
                    {
                        // A 28x28 avatar box. The "?" fallback and the avatar Image share a
                        // one-cell Grid. The Image is the later child, so once made visible it
                        // draws over the "?"; while it stays hidden, the "?" shows.
                        Width = 28,
                        Height = 28,
                        CornerRadius = new CornerRadius(8),
                        Background = Solid(0xFF123542),
                        Child = new Grid
                        {
                            Children =
                            {
                                Named(names, "AccountAvatarFallback", new TextBlock
                                {
                                    Text = "?",
                                    Foreground = Solid(0xFF81AAB4),
                                    FontSize = 15,
                                    FontWeight = FontWeight.Bold,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }),
                                Named(names, "AccountAvatar", new Image
                                {
                                    IsVisible = false,
                                    Stretch = Stretch.UniformToFill
                                })
                            }
                        }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Named(names, "AccountNameText", new TextBlock
                            {
                                Text = "Joueur",
                                Foreground = Solid(0xFFF2FCFF),
                                FontSize = 11,
                                FontWeight = FontWeight.SemiBold
                            }),
                            Named(names, "AccountRoleText", new TextBlock
                            {
                                Text = "Membre",
                                Foreground = Solid(0xFF68D625),
                                FontSize = 9
                            })
                        }
                    },
                    new TextBlock
                    {
                        Text = "⌄",
                        Foreground = Solid(0xFF81AAB4),
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 2, 0)
                    }
                }
            }
        });

        // The header occupies row 0 of the content grid by default because none of its cells sets
        // Grid.Row.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new StackPanel
                {
                    // Top alignment keeps the brand at the top of the 118-pixel row, with the
                    // account button stacked 8 pixels below it rather than centred.
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Top,
                    Children =
                    {
                        new StackPanel
                        {
                            // Logo tile and wordmark sit side by side, 13 pixels apart.
                            Orientation = Orientation.Horizontal,
                            Spacing = 13,
                            Children =
                            {
                                new Border
                                {
                                    // A 48x48 tile with a 2-pixel image margin leaves a 44x44
                                    // area. Uniform stretch keeps the logo's aspect ratio inside
                                    // it.
                                    Width = 48,
                                    Height = 48,
                                    CornerRadius = new CornerRadius(12),
                                    Background = Solid(0xB0051820),
                                    Child = new Image
                                    {
                                        Source = LoadBitmap("Assets/obroren-logo.png"),
                                        Stretch = Stretch.Uniform,
                                        Margin = new Thickness(2)
                                    }
                                },
                                new StackPanel
                                {
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "OBROREN",
                                            Foreground = Solid(0xFFF2FCFF),
                                            FontSize = 16,
                                            FontWeight = FontWeight.Black,
                                            LetterSpacing = 1.5
                                        },
                                        new TextBlock
                                        {
                                            Text = "LAUNCHER OFFICIEL",
                                            Foreground = Solid(0xFF8CB7C2),
                                            FontSize = 8,
                                            LetterSpacing = 1.8
                                        }
                                    }
                                }
                            }
                        },
                        accountButton
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 7,
                    Children =
                    {
                        new StackPanel
                        {
                            // Two tab buttons, wired to ShowHome and ShowNews. Only the home tab
                            // gets a local background at build time, which marks it as the
                            // starting view to match HomeContent being visible and NewsContent
                            // hidden.
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 4,
                            Children =
                            {
                                OnClick(Named(names, "HomeTabButton", new Button
                                {
                                    Content = "Accueil",
                                    Background = Solid(0xA0061B24),
                                    Padding = new Thickness(13, 7)
                                }), ShowHome),
                                OnClick(Named(names, "NewsTabButton", new Button
                                {
                                    Content = "Actualités",
                                    Padding = new Thickness(13, 7)
                                }), ShowNews)
                            }
                        },
                        new Border
                        {
                            Background = Solid(0xB0061C25),
                            CornerRadius = new CornerRadius(18),
                            Padding = new Thickness(15, 7),
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Border
                                    {
                                        // A 7x7 box with a corner radius of 4 (at least half its
                                        // 7-pixel side) renders as a round status dot next to
                                        // ServerText.
                                        Width = 7,
                                        Height = 7,
                                        Background = Solid(0xFF68D625),
                                        CornerRadius = new CornerRadius(4),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    Named(names, "ServerText", new TextBlock
                                    {
                                        Text = "Vérification…",
                                        Foreground = Solid(0xFFE9FAFF),
                                        FontSize = 11
                                    }),
                                    new TextBlock
                                    {
                                        Text = "joueurs en ligne",
                                        Foreground = Solid(0xFF83AAB4),
                                        FontSize = 11
                                    }
                                }
                            }
                        }
                    }
                },
                OnClick(new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Content = "Paramètres",
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Solid(0xA0061B24)
                }, OpenSettings)
            }
        };
    }

    /// <summary>
    /// Builds the home view for row 1. Its text block is pinned to the bottom of the row, and it
    /// ends with ConnectedPanel, which holds the player name, the status text and the Play button.
    /// ConnectedPanel starts hidden, so only the promotional text shows at first.
    /// </summary>
    private Grid BuildHomeContent(NameScope names)
    {
        // Registered as "HomeContent", which the HomeContent accessor relies on. It starts
        // visible, unlike NewsContent in the same row.
        return Named(names, "HomeContent", new Grid
        {
            [Grid.RowProperty] = 1,
            Children =
            {
                new StackPanel
                {
                    // Bottom alignment keeps the block at the lower edge of the * row whatever the
                    // window height. The margins add 22 pixels on the left, 60 on the right and 34
                    // at the bottom.
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(22, 0, 60, 34),
                    Spacing = 9,
                    Children =
                    {
                        new Border
                        {
                            // Left alignment makes the badge hug its text instead of stretching
                            // across the panel.
                            Background = Solid(0xB20A2530),
                            BorderBrush = Solid(0x4D39CDEA),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(13),
                            Padding = new Thickness(11, 6),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Border
                                    {
                                        // A 6x6 box with a radius of 3 (half its side) renders as
                                        // a circle.
                                        Width = 6,
                                        Height = 6,
                                        CornerRadius = new CornerRadius(3),
                                        Background = Solid(0xFF68D625),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new TextBlock
                                    {
                                        Text = "SAISON I  /  Ecrivez votre histoire !",
                                        Foreground = Solid(0xFF8BE6F8),
                                        FontSize = 9,
                                        FontWeight = FontWeight.Bold,
                                        LetterSpacing = 1.5
                                    }
                                }
                            }
                        },
                        new TextBlock
                        {
                            Text = "Construisez votre empire.",
                            Foreground = Solid(0xFFF2FCFF),
                            FontSize = 39,
                            FontWeight = FontWeight.Black
                        },
                        new TextBlock
                        {
                            Text = "Explorez, bâtissez, négociez. Le continent n'attend que votre bannière.",
                            Foreground = Solid(0xFFB4D1D8),
                            FontSize = 14,
                            MaxWidth = 510,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 18,
                            Margin = new Thickness(0, 8, 0, 0),
                            Children =
                            {
                                new TextBlock
                                {
                                    // The FORGE and MINECRAFT labels are fixed strings here;
                                    // nothing in this layout updates them.
                                    Text = "FORGE 47.4.0",
                                    Foreground = Solid(0xFF6F9DA8),
                                    FontSize = 9,
                                    FontWeight = FontWeight.Bold,
                                    LetterSpacing = 1
                                },
                                new TextBlock
                                {
                                    Text = "•",
                                    Foreground = Solid(0xFF68D625),
                                    FontSize = 9
                                },
                                new TextBlock
                                {
                                    Text = "MINECRAFT 1.20.1",
                                    Foreground = Solid(0xFF6F9DA8),
                                    FontSize = 9,
                                    FontWeight = FontWeight.Bold,
                                    LetterSpacing = 1
                                }
                            }
                        },
                        Named(names, "ConnectedPanel", new StackPanel
                        {
                            IsVisible = false,
                            Orientation = Orientation.Horizontal,
                            Spacing = 16,
                            Margin = new Thickness(0, 18, 0, 0),
                            Children =
                            {
                                new StackPanel
                                {
                                    // Name and status are stacked vertically and centred against
                                    // the taller Play button beside them.
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        Named(names, "PlayerNameText", new TextBlock
                                        {
                                            Text = "Joueur",
                                            Foreground = Solid(0xFFF2FCFF),
                                            FontSize = 15,
                                            FontWeight = FontWeight.SemiBold
                                        }),
                                        Named(names, "StatusText", new TextBlock
                                        {
                                            Text = "Votre installation est prête.",
                                            Foreground = Solid(0xFF8FB4BD),
                                            FontSize = 10
                                        })
                                    }
                                },
                                OnClick(Named(names, "PlayButton", new Button
                                {
                                    Classes = { "play" },
                                    Content = "JOUER",
                                    Padding = new Thickness(42, 14)
                                }), Play)
                            }
                        })
                    }
                }
            }
        });
    }

    /// <summary>
    /// Builds the news view as a rounded card for row 1: a title line with an Actualiser button
    /// wired to RefreshNews, then NewsList inside a ScrollViewer. The ScrollViewer fills the * row
    /// of the card's inner grid, so a list taller than that row scrolls instead of being clipped.
    /// </summary>
    private Border BuildNewsContent(NameScope names)
    {
        // Starts hidden, so HomeContent, which shares row 1, is what first appears.
        return Named(names, "NewsContent", new Border
        {
            [Grid.RowProperty] = 1,
            IsVisible = false,
            Margin = new Thickness(20, 8),
            Background = Solid(0xE8071B24),
            CornerRadius = new CornerRadius(25),
            BorderBrush = Solid(0x6652AFC3),
            BorderThickness = new Thickness(1),
            Child = new Grid
            {
                Margin = new Thickness(26, 22),
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Grid
                    {
                        // The "*,Auto" columns give the title all the spare width and push the
                        // refresh button to the right edge.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Actualités",
                                        Foreground = Solid(0xFFF2FCFF),
                                        FontSize = 25,
                                        FontWeight = FontWeight.SemiBold
                                    },
                                    new TextBlock
                                    {
                                        Text = "Les dernières nouvelles de ObroRen",
                                        Foreground = Solid(0xFF8FB4BD),
                                        FontSize = 11
                                    }
                                }
                            },
                            OnClick(new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Content = "Actualiser"
                            }, RefreshNews)
                        }
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        Margin = new Thickness(0, 20, 0, 0),
                        Content = Named(names, "NewsList", new StackPanel { Spacing = 10 })
                    }
                }
            }
        });
    }

    /// <summary>
    /// Builds the install and loading strip for the Auto row 2. While it is hidden, that row
    /// collapses to zero height and the * row above takes the space. It holds LoadingStatusText
    /// above a 4-pixel InstallProgress bar that starts at 0 of 100.
    /// </summary>
    private Border BuildLoadingBar(NameScope names)
    {
        return Named(names, "LoadingBar", new Border
        {
            [Grid.RowProperty] = 2,
            IsVisible = false,
            Margin = new Thickness(0, 18, 0, 0),
            Background = Solid(0xEC061A23),
            CornerRadius = new CornerRadius(20),
            BorderBrush = Solid(0x5552AFC3),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Margin = new Thickness(22, 14),
                Spacing = 9,
                Children =
                {
                    Named(names, "LoadingStatusText", new TextBlock
                    {
                        Text = "Préparation…",
                        Foreground = Solid(0xFFAACBD3),
                        FontSize = 11
                    }),
                    Named(names, "InstallProgress", new ProgressBar
                    {
                        Minimum = 0,
                        Maximum = 100,
                        Value = 0,
                        Height = 4,
                        Foreground = Solid(0xFF10BFE5),
                        Background = Solid(0xFF123442)
                    })
                }
            }
        });
    }

    /// <summary>
    /// Builds the full-window settings screen in three steps. First the two drop zones, whose drag
    /// handlers need AddHandler and so cannot be set inside an initializer. Then the eight section
    /// panels. Then the overlay itself: an 82-pixel title bar above a body with a 260-pixel nav
    /// column and a scrolling content area. All eight panels share one grid cell, and only the
    /// general panel starts visible.
    /// </summary>
    private Grid BuildSettingsOverlay(NameScope names)
    {
        // DragDrop.AllowDrop makes this card a drop target. The local BorderBrush overrides the
        // settingsCard style's border colour, and the fixed Height of 112 keeps the zone the same
        // size whatever its hint text.
        var resourcesDrop = new Border
        {
            Classes = { "settingsCard" },
            Height = 112,
            BorderBrush = Solid(0xFF55555E),
            BorderThickness = new Thickness(1),
            [DragDrop.AllowDropProperty] = true,
            Child = DropHint("Glissez un pack de ressources (.zip ou dossier) ici")
        };
        // DragOver and Drop are attached routed events, not CLR events on Border, which is why
        // they are subscribed through AddHandler. PackDragOver is shared by both drop zones.
        resourcesDrop.AddHandler(DragDrop.DragOverEvent, PackDragOver);
        // Drops on this zone go to ResourcePackDrop. The shaders zone below uses a different drop
        // handler.
        resourcesDrop.AddHandler(DragDrop.DropEvent, ResourcePackDrop);

        // Same layout as the resources zone, with its own hint text.
        var shadersDrop = new Border
        {
            Classes = { "settingsCard" },
            Height = 112,
            BorderBrush = Solid(0xFF55555E),
            BorderThickness = new Thickness(1),
            [DragDrop.AllowDropProperty] = true,
            Child = DropHint("Glissez un shader pack (.zip ou dossier) ici")
        };
        shadersDrop.AddHandler(DragDrop.DragOverEvent, PackDragOver);
        // Drops on this zone go to ShaderPackDrop, while drag-over reuses PackDragOver.
        shadersDrop.AddHandler(DragDrop.DropEvent, ShaderPackDrop);

        // The general panel is the only panel not created with IsVisible false, matching the
        // General nav button being the one built as active. MaxWidth 900 limits its width on wide
        // windows.
        var generalPanel = Named(names, "SettingsGeneralPanel", new StackPanel
        {
            Spacing = 18,
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                SectionTitle("Général"),
                new TextBlock
                {
                    Text = "PARAMÈTRES DE JEU",
                    Foreground = Solid(0xFF73737B),
                    FontSize = 11,
                    FontWeight = FontWeight.Bold
                },
                new Border
                {
                    Classes = { "settingsCard" },
                    Child = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            new Grid
                            {
                                // RAM card header: title and description take the * column, and
                                // the SettingsRamValue badge sits in the Auto column on the right.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Spacing = 4,
                                        Children =
                                        {
                                            CardTitle("Mémoire RAM"),
                                            new TextBlock
                                            {
                                                Text = "Gérez la quantité de RAM attribuée à Minecraft.",
                                                Foreground = Solid(0xFF9B9BA2),
                                                FontSize = 12
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Background = Solid(0xFF292A30),
                                        CornerRadius = new CornerRadius(5),
                                        Padding = new Thickness(12, 7),
                                        Child = Named(names, "SettingsRamValue", new TextBlock
                                        {
                                            Text = "6 Go",
                                            Foreground = Solid(0xFF68D625),
                                            FontWeight = FontWeight.Bold
                                        })
                                    }
                                }
                            },
                            Named(names, "SettingsRamSlider", new Slider
                            {
                                Minimum = 2048,
                                Maximum = 16384,
                                TickFrequency = 1024,
                                IsSnapToTickEnabled = true
                            }),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The "2 Go" and "16 Go" labels mirror the slider's
                                        // Minimum 2048 and Maximum 16384 divided by 1024. With
                                        // TickFrequency 1024 and snapping on, the slider stops at
                                        // 15 positions: 2048, 3072, and so on up to 16384, one Go
                                        // apart. Nothing in this layout binds SettingsRamValue's
                                        // initial "6 Go" to the slider's value.
                                        Text = "2 Go",
                                        Foreground = Solid(0xFF6F6F76),
                                        FontSize = 10
                                    },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Text = "16 Go",
                                        Foreground = Solid(0xFF6F6F76),
                                        FontSize = 10,
                                        HorizontalAlignment = HorizontalAlignment.Right
                                    }
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "settingsCard" },
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            CardTitle("Installation"),
                            new TextBlock
                            {
                                Text = "Emplacement des fichiers du modpack",
                                Foreground = Solid(0xFF9B9BA2),
                                FontSize = 12
                            },
                            Named(names, "SettingsInstallPath", new TextBox
                            {
                                IsReadOnly = true,
                                FontSize = 11
                            }),
                            OnClick(new Button
                            {
                                Content = "Ouvrir le dossier",
                                Classes = { "ghost" },
                                HorizontalAlignment = HorizontalAlignment.Left
                            }, OpenSettingsInstallDirectory)
                        }
                    }
                },
                OnClick(new Button
                {
                    Content = "Enregistrer les paramètres",
                    Classes = { "primary" },
                    HorizontalAlignment = HorizontalAlignment.Right
                }, SaveInlineSettings)
            }
        });

        // The skin panel has one card whose button reuses the OpenProfile handler that the
        // header's account menu also uses.
        var skinPanel = Named(names, "SettingsSkinPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 14,
            Children =
            {
                SectionTitle("Modification du skin"),
                Caption("Gérez votre apparence Minecraft depuis votre profil ObroRen."),
                new Border
                {
                    Classes = { "settingsCard" },
                    MinHeight = 180,
                    Child = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 14,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "♟",
                                Foreground = Solid(0xFF74747C),
                                FontSize = 48,
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            OnClick(new Button
                            {
                                Content = "Gérer mon profil et mon skin",
                                Classes = { "primary" }
                            }, OpenProfile)
                        }
                    }
                }
            }
        });

        // The accounts panel holds a hidden SettingsAccountName, an empty SettingsAccountsList to
        // be filled, and an add button wired to the same AddAccount handler as the header menu's
        // button.
        var accountPanel = Named(names, "SettingsAccountPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 18,
            Children =
            {
                SectionTitle("Comptes"),
                new TextBlock
                {
                    Text = "PASSE RAPIDEMENT D'UN COMPTE À L'AUTRE",
                    Foreground = Solid(0xFFB6B6BC),
                    FontSize = 11,
                    FontWeight = FontWeight.Bold
                },
                Named(names, "SettingsAccountName", new TextBlock { IsVisible = false }),
                Named(names, "SettingsAccountsList", new StackPanel { Spacing = 10 }),
                OnClick(new Button
                {
                    Content = "Ajouter un compte",
                    Classes = { "primary" },
                    HorizontalAlignment = HorizontalAlignment.Stretch
                }, AddAccount)
            }
        });

        // Resources panel, in order: title, caption, drop zone, then SettingsResourcesStatus,
        // which starts with no text, and the empty SettingsResourcesList.
        var resourcesPanel = Named(names, "SettingsResourcesPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 12,
            Children =
            {
                SectionTitle("Packs de ressources"),
                Caption("Retrouvez ici les packs de ressources installés."),
                resourcesDrop,
                Named(names, "SettingsResourcesStatus", new TextBlock
                {
                    Foreground = Solid(0xFFE6E6E8),
                    Margin = new Thickness(0, 12, 0, 0)
                }),
                Named(names, "SettingsResourcesList", new StackPanel { Spacing = 8 })
            }
        });

        // Same structure as the resources panel, with its own status text and list, and the shader
        // drop zone.
        var shadersPanel = Named(names, "SettingsShadersPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 12,
            Children =
            {
                SectionTitle("Packs de shaders"),
                Caption("Retrouvez ici les packs de shaders installés."),
                shadersDrop,
                Named(names, "SettingsShadersStatus", new TextBlock
                {
                    Foreground = Solid(0xFFE6E6E8),
                    Margin = new Thickness(0, 12, 0, 0)
                }),
                Named(names, "SettingsShadersList", new StackPanel { Spacing = 8 })
            }
        });

        // The screenshots panel puts a title with an open-folder button above a status line and a
        // horizontal WrapPanel. The WrapPanel flows items left to right and starts a new row when
        // one no longer fits the width.
        var screenshotsPanel = Named(names, "SettingsScreenshotsPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 12,
            Children =
            {
                new Grid
                {
                    // "*,Auto" keeps the open-folder button at the right of the title block.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            Children =
                            {
                                SectionTitle("Captures d'écran"),
                                Caption("Toutes les captures réalisées en jeu via la touche F2.")
                            }
                        },
                        OnClick(new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "Ouvrir le dossier",
                            Classes = { "ghost" },
                            VerticalAlignment = VerticalAlignment.Center
                        }, OpenScreenshotsDirectory)
                    }
                },
                Named(names, "SettingsScreenshotsStatus", new TextBlock
                {
                    Foreground = Solid(0xFFE6E6E8),
                    Margin = new Thickness(0, 12, 0, 0)
                }),
                Named(names, "SettingsScreenshotsList", new WrapPanel
                {
                    Orientation = Orientation.Horizontal
                })
            }
        });

        // A fixed 300-pixel card with static placeholder text in a Consolas font. The panel
        // registers no named child, so this layout gives code no accessor for the text.
        var consolePanel = Named(names, "SettingsConsolePanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 12,
            Children =
            {
                SectionTitle("Console"),
                Caption("Les informations de lancement apparaîtront ici. Ne les partagez qu'avec le support ObroRen."),
                new Border
                {
                    Classes = { "settingsCard" },
                    Height = 300,
                    Child = new TextBlock
                    {
                        Text = "La console est vide.",
                        Foreground = Solid(0xFF777780),
                        FontFamily = new FontFamily("Consolas")
                    }
                }
            }
        });

        // The about panel is static: a 92x92 logo loaded through LoadBitmap, the product name and
        // a version line.
        var aboutPanel = Named(names, "SettingsAboutPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 14,
            Children =
            {
                SectionTitle("À propos"),
                new Image
                {
                    Source = LoadBitmap("Assets/obroren-logo.png"),
                    Width = 92,
                    Height = 92,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 12, 0, 0)
                },
                new TextBlock
                {
                    Text = "ObroRen Launcher",
                    Foreground = Solid(0xFFF3F3F5),
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = "Version 1.0.0 • Launcher officiel",
                    Foreground = Solid(0xFF8D8D95)
                }
            }
        });

        // Added as the root Grid's last child rather than inside the margined content grid, so it
        // spans the whole window, margin area included. Its opaque background (alpha FF) hides
        // everything beneath it while it is visible. It starts hidden.
        return Named(names, "SettingsOverlay", new Grid
        {
            IsVisible = false,
            Background = Solid(0xFF0B0B0F),
            RowDefinitions = new RowDefinitions("82,*"),
            Children =
            {
                new Border
                {
                    // The title bar has only a bottom border, which separates it from the body
                    // row.
                    Background = Solid(0xFF09090C),
                    BorderBrush = Solid(0xFF303038),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // The title sits on the left. The close button on the right is
                                // wired to CloseSettings.
                                Text = "Paramètres",
                                Margin = new Thickness(32, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Solid(0xFFF7F7F8),
                                FontSize = 25,
                                FontWeight = FontWeight.SemiBold
                            },
                            OnClick(new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Content = "✕",
                                Width = 42,
                                Height = 38,
                                Margin = new Thickness(0, 0, 24, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                Padding = new Thickness(0),
                                FontSize = 17,
                                Background = Solid(0xFF303034),
                                CornerRadius = new CornerRadius(5)
                            }, CloseSettings)
                        }
                    }
                },
                new Grid
                {
                    [Grid.RowProperty] = 1,
                    ColumnDefinitions = new ColumnDefinitions("260,*"),
                    Children =
                    {
                        new Border
                        {
                            // The nav column has only a right border. Its inner grid keeps the
                            // section buttons in the * row and the Déconnexion button in the Auto
                            // row at the bottom.
                            Background = Solid(0xFF111117),
                            BorderBrush = Solid(0xFF24242B),
                            BorderThickness = new Thickness(0, 0, 1, 0),
                            Child = new Grid
                            {
                                Margin = new Thickness(12, 16, 12, 20),
                                RowDefinitions = new RowDefinitions("*,Auto"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Exactly one entry is built with active set to true
                                        // (General), matching the one panel that starts visible.
                                        // Each tag is the text between "Settings" and "Nav" in the
                                        // button's name, and between "Settings" and "Panel" in its
                                        // panel's name. For example, the tag "Resources" pairs
                                        // SettingsResourcesNav with SettingsResourcesPanel.
                                        Spacing = 3,
                                        Children =
                                        {
                                            SettingsNav(names, "SettingsGeneralNav", "Paramètres", "General", true),
                                            SettingsNav(names, "SettingsSkinNav", "Skins", "Skin", false),
                                            SettingsNav(names, "SettingsAccountNav", "Comptes", "Account", false),
                                            SettingsNav(names, "SettingsResourcesNav", "Packs de ressources", "Resources", false),
                                            SettingsNav(names, "SettingsShadersNav", "Packs de shaders", "Shaders", false),
                                            SettingsNav(names, "SettingsScreenshotsNav", "Captures d'écran", "Screenshots", false),
                                            SettingsNav(names, "SettingsConsoleNav", "Console", "Console", false),
                                            SettingsNav(names, "SettingsAboutNav", "À propos", "About", false)
                                        }
                                    },
                                    OnClick(new Button
                                    {
                                        [Grid.RowProperty] = 1,
                                        Content = "Déconnexion",
                                        Classes = { "settingsNav" },
                                        Foreground = Solid(0xFFE79898)
                                    }, Logout)
                                }
                            }
                        },
                        new ScrollViewer
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = new Grid
                            {
                                Margin = new Thickness(34, 28, 34, 32),
                                Children =
                                {
                                    generalPanel,
                                    skinPanel,
                                    accountPanel,
                                    resourcesPanel,
                                    shadersPanel,
                                    screenshotsPanel,
                                    consolePanel,
                                    aboutPanel
                                }
                            }
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Builds one settings nav button: registers it under the given name, stores the section tag in
    /// Tag, and optionally marks it active. All eight buttons share the ShowSettingsSection
    /// handler, so the handler can only tell them apart by the sender's Tag or Name.
    /// </summary>
    private Button SettingsNav(NameScope names, string name, string text, string tag, bool active)
    {
        var button = Named(names, name, new Button
        {
            Classes = { "settingsNav" },
            Content = text,
            Tag = tag
        });
        // Adding "active" triggers the settingsNav.active style, which gives the button its
        // highlighted background.
        if (active)
            button.Classes.Add("active");
        return OnClick(button, ShowSettingsSection);
    }

    /// <summary>
    /// Builds the centred drop-zone content: a large green arrow above the given hint text. A new
    /// panel is returned on every call, so each zone gets its own controls.
    /// </summary>
    private static StackPanel DropHint(string text)
    {
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 7,
            Children =
            {
                new TextBlock
                {
                    Text = "↓",
                    Foreground = Solid(0xFF68D625),
                    FontSize = 26,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Text = text,
                    Foreground = Solid(0xFFC7C7CC)
                }
            }
        };
    }

    /// <summary>
    /// Large heading used at the top of each settings panel.
    /// </summary>
    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        Foreground = Solid(0xFFF7F7F8),
        FontSize = 27,
        FontWeight = FontWeight.SemiBold
    };

    /// <summary>
    /// Smaller heading used inside settings cards.
    /// </summary>
    private static TextBlock CardTitle(string text) => new()
    {
        Text = text,
        Foreground = Solid(0xFFF3F3F5),
        FontSize = 16,
        FontWeight = FontWeight.SemiBold
    };

    /// <summary>
    /// Grey descriptive line used under panel headings.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        Foreground = Solid(0xFF9B9BA2),
        FontSize = 14
    };

    /// <summary>
    /// A 1-pixel horizontal rule with a small inset, used between groups in the account menu.
    /// </summary>
    private static Border MenuDivider() => new()
    {
        Height = 1,
        Background = Solid(0xFF294550),
        Margin = new Thickness(6, 4)
    };

    /// <summary>
    /// Subscribes the handler and returns the same button, so wiring can be nested inside
    /// collection initializers. Calling it twice on one button would subscribe twice, and the
    /// handler would then run twice per click.
    /// </summary>
    private static Button OnClick(Button button, EventHandler<RoutedEventArgs> handler)
    {
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Sets Name and registers the control in the shared scope, then returns it so the call can sit
    /// inline inside initializers. Avalonia's NameScope rejects a name already registered to a
    /// different element, and rejects any registration after Complete, so every call must happen
    /// before InitializeComponent completes the scope.
    /// </summary>
    private static T Named<T>(NameScope names, string name, T control) where T : StyledElement
    {
        control.Name = name;
        names.Register(name, control);
        return control;
    }

    /// <summary>
    /// The uint is read as ARGB, with the top byte as alpha. For example, 0xFF… is opaque,
    /// 0x00FFFFFF is fully transparent, and 0x40031922 has an alpha of 64/255, about 25 percent.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Each call opens a new asset stream and decodes a separate Bitmap, so the header logo and the
    /// about logo are two separate bitmaps. A path that does not exist in the assembly makes
    /// AssetLoader.Open throw, which fails the window construction.
    /// </summary>
    private static Bitmap LoadBitmap(string path) => new(AssetLoader.Open(new Uri(AssetRoot + path)));
}
