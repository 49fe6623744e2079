-- Stand-in for the third-party library LibAddonMenu-2.0: the launcher build embeds it in place of the real
-- library, which cannot be had here. A release embeds the real LibAddonMenu-2.0 instead.
LibAddonMenu2 = LibAddonMenu2 or {}
