/*
 * Lays out a one-line alert pill with three uppercase segments (player, action, item). BuildLine
 * fits the segments into a width using a caller-supplied measure function and returns their x
 * offsets and widths. Place puts a pill of that width above or below a HUD panel inside the
 * viewport, offset by opacity. Opacity gives the fade curve over elapsed time. The constants are
 * shared by all three.
 */
using System;

namespace OverlayHUD;

internal static class NativeAlertLayout {
	internal const float FontSize = 26f;
	internal const float PaddingX = 18f;
	internal const float PaddingTop = 6f;
	internal const float Height = 37f;
	internal const float Radius = 7f;
	internal const float Gap = 8f;
	internal const float HudGap = 14f;
	internal const float Slide = 6f;
	internal const float Transition = .25f;
	const float ScreenMargin = 2f;

	internal static float AvailableWidth(float viewportWidth) => Math.Max(0f, viewportWidth - ScreenMargin * 2f);

	/// <summary>
	/// The action is fitted first against the full text width, and the player and item split what
	/// remains. The player is capped at the larger of half the item column or the column minus the
	/// item's width, and the item gets the rest. Example: textW 300 and action 100 leave a column
	/// of 200. With an item of 150, the player cap is max(100, 50) = 100.
	/// </summary>
	internal static Line BuildLine(string player, string action, string item, float availableWidth, Func<string,float> measure) {
		player = player.ToUpperInvariant(); action = action.ToUpperInvariant(); item = item.ToUpperInvariant();
		float playerIconW = FontSize + measure(" ");
		float fixedW = PaddingX * 2f + playerIconW + 16f;
		float textW = Math.Max(0f, availableWidth - fixedW);
		action = FitText(action, textW, measure);
		float actionTextW = measure(action);
		float itemColumnW = Math.Max(0f, textW - actionTextW);
		float maxPlayer = Math.Min(measure(player), Math.Max(itemColumnW / 2f, itemColumnW - measure(item)));
		player = FitText(player, maxPlayer, measure);
		float playerTextW = measure(player);
		item = FitText(item, Math.Max(0f, itemColumnW - playerTextW), measure);
		float itemTextW = measure(item);
		return new Line {
			Player = player, Action = action, Item = item,
			Width = Math.Max(0f, Math.Min(availableWidth, fixedW + playerTextW + actionTextW + itemTextW)),
			PlayerX = PaddingX + playerIconW,
			ActionX = PaddingX + playerIconW + playerTextW + Gap,
			ItemX = PaddingX + playerIconW + playerTextW + Gap + actionTextW + Gap,
			PlayerWidth = playerTextW, ActionWidth = actionTextW, ItemWidth = itemTextW
		};
	}

	internal struct Line {
		internal string Player, Action, Item;
		internal float Width, PlayerX, ActionX, ItemX, PlayerWidth, ActionWidth, ItemWidth;
	}

	/// <summary>
	/// Returns an empty string when even the ellipsis doesn't fit. Otherwise it drops characters
	/// from the end, trimming trailing spaces before appending "...".
	/// </summary>
	internal static string FitText(string value, float width, Func<string,float> measure) {
		if (measure(value) <= width) return value;
		if (measure("...") > width) return "";
		int n = value.Length;
		while (n > 0) {
			n--;
			// Steps back over a surrogate pair as a unit, so no truncation splits a pair.
			if (n > 0 && char.IsHighSurrogate(value[n - 1])) n--;
			string candidate = value.Substring(0, n).TrimEnd() + "...";
			if (measure(candidate) <= width) return candidate;
		}
		return "...";
	}

	internal static Placement Place(float width, float viewportWidth, float viewportHeight,
			float panelLeft, float panelTop, float panelWidth, float panelHeight, float opacity) {
		// The margins are capped at half the viewport, so the clamp bounds below stay ordered even
		// on a tiny viewport.
		float xMargin = Math.Min(ScreenMargin, viewportWidth / 2f), yMargin = Math.Min(ScreenMargin, viewportHeight / 2f);
		width = Math.Max(0f, Math.Min(width, viewportWidth - xMargin * 2f));
		float height = Math.Max(0f, Math.Min(Height, viewportHeight - yMargin * 2f));
		float topSpace = panelTop - yMargin, bottomSpace = viewportHeight - yMargin - panelTop - panelHeight;
		// Goes below only when there isn't room above and the bottom either has room or has more
		// space than the top.
		bool below = topSpace < height + HudGap && (bottomSpace >= height + HudGap || bottomSpace > topSpace);
		float y = below ? panelTop + panelHeight + HudGap : panelTop - height - HudGap;
		// At opacity 0 the pill sits 6 units nearer the panel and moves to its final spot as
		// opacity reaches 1.
		y += (below ? -Slide : Slide) * (1f - opacity);
		return new Placement {
			X = Clamp(panelLeft + (panelWidth - width) / 2f, xMargin, viewportWidth - width - xMargin),
			Y = Clamp(y, yMargin, viewportHeight - height - yMargin),
			Width = width, Height = height, Below = below
		};
	}

	internal struct Placement { internal float X, Y, Width, Height; internal bool Below; }

	internal static float Opacity(double elapsed, bool animations) {
		if (!animations) return 1f;
		float enter = NativeHudLayout.Ease((float)(elapsed / Transition), Transition, .1f, Transition, 1f);
		// The exit argument is 0 at 5.75 seconds and 1 at 6 seconds.
		float exit = NativeHudLayout.Ease((float)((elapsed - 6d + Transition) / Transition), Transition, .1f, Transition, 1f);
		return Math.Min(enter, 1f - exit);
	}

	static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(value, max));
}
