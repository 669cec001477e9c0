/*
 * Turns message keys into fixed English strings through one switch, then fills the placeholders
 * $1, $2 and $3 from the optional arguments. A key with no case is returned unchanged as the text,
 * and its placeholders are still substituted, so a missing entry shows the key rather than an
 * empty string.
 */
using System;

public class Locale {

  /// <summary>
  /// Lookup happens first, substitution after; a null argument leaves its marker in place, e.g.
  /// Text("home.please.enter", "email") gives "Please enter your email.", while
  /// Text("home.please.enter") keeps "$1".
  /// </summary>
  public static string Text(string key, string one = null, string two = null, string three = null) {
    string text = key;
    switch (key) {
      case "block.too_far":
        text = "Block is too far away.";
        break;

      case "block.invulnerable":
        text = "Block is invulnerable.";
        break;

      case "block.not_skilled":
        text = "You are not skilled enough to mine this block.";
        break;

      case "mine.protected":
        text = "This block is protected.";
        break;

      case "mine.protected.diggable":
        text = "This block is protected, but you can dig through it with a shovel.";
        break;

      case "mine.protected.world":
        text = "This world is protected.";
        break;

      case "mine.protected.world.diggable":
        text = "This world is protected, but you can dig through this block with a shovel.";
        break;

      case "player.died":
        text = "You have died.";
        break; 

		case "player.killed":
		    // Has no placeholder; the leading space is part of the returned text, so the name it
		    // follows must be joined on by the caller.
		    text = " killed you!";
		    break;

      case "respawn.desktop":
        text = "Press spacebar to respawn.";
        break;

      case "respawn.touchscreen":
        text = "Tap the screen to respawn.";
        break;  

      case "purchase.buy":
        // "$$2" is a literal dollar sign before the $2 marker: Text("purchase.buy", "Sword", "5")
        // becomes "Purchase Sword for $5?".
        text = "Purchase $1 for $$2?";
        break;

      case "purchase.confirm":
        text = "Confirm purchase";
        break;

      case "purchase.confirm.detail":
        // Built at each call from GameGui.TitleColorHex, so the result holds Unity rich-text color
        // tags around the price.
        text = "Buy one $1 for <color=#" + GameGui.TitleColorHex + ">$2 crowns</color>?";
        break;

      case "purchase.not_enough_crowns":
        text = "You don't have enough crowns to buy that.";
        break;

      case "purchase.authorizing":
        text = "Authorizing...";
        break;

      case "purchase.interact":
        text = "Please complete your purchase via the $1 interface.";
        break;

      case "transaction.cancelled":
        text = "You cancelled the transaction.";
        break;

      case "error.oops":
        text = "Oops!";
        break;

      case "item.rarity.0":
        // Tier 0 returns an empty string rather than the key; tiers above 5 have no case and
        // return the key itself.
        text = "";
        break;

      case "item.rarity.1":
        text = "Very common";
        break;

      case "item.rarity.2":
        text = "Common";
        break;

      case "item.rarity.3":
        text = "Uncommon";
        break;

      case "item.rarity.4":
        text = "Rare";
        break; 

      case "item.rarity.5":
        text = "Very rare";
        break;

      case "item.unknown":
        text = "Little is known about this item...";
        break;

      case "portal.could_not_connect":
        text = "Couldn't connect to the search service. Please try again in a bit.";
        break;

      case "main.menu.error":
        text = "Oops, there was an error!";
        break;

      case "home.reset.sent":
        // $1 takes the address text supplied by the caller.
        text = "A reset password email has been sent to $1";
        break;

      case "home.reset.complete":
        text = "Your password has been reset!";
        break;

      case "home.please.enter":
        text = "Please enter your $1.";
        break;

      case "home.maintenance":
        text = "Deepworld is currently undergoing maintenance. Please try again later.";
        break;

      case "options.error.password.match":
        text = "New passwords do not match.";
        break;

      case "input.mapping.change":
        text = "Press the key you want to use, or hit Esc for none";
        break;

      case "input.restore.default":
        text = "Restore default";
        break;

      case "input.restore.all.defaults":
        text = "Restore all defaults";
        break;

      case "update.checking":
        text = "Checking for updates...";
        break;

      case "update.button.download":
        text = "Download";
        break;

      case "update.button.no.thanks":
        text = "No thanks";
        break;

      case "update.button.ok":
        text = "OK";
        break;

      case "update.button.skip":
        text = "Skip";
        break;

      case "update.downloading":
        text = "Downloading version";
        break;

      case "update.download.complete":
        text = "Download complete! Please restart the game.";
        break;

      case "update.found":
        text = "There is a new version of Deepworld available. Would you like to update?";
        break;

      case "update.unpacking":
        text = "Unpacking update...";
        break;

      case "update.uptodate":
        text = "Deepworld is currently up to date.";
        break;

      case "world.bookmark":
        text = "Bookmark World";
        break;

      case "world.unbookmark":
        text = "Unbookmark World";
        break;

      case "worldsearch.noresults.recent":
        text = "You haven't been to any other worlds recently.";
        break;

      case "worldsearch.noresults.popular":
        text = "Deepworld is quiet at the moment, but there should be more people around shortly!";
        break;

      case "worldsearch.noresults.owned":
        text = "You don't own any worlds right now. Head to the shop to buy a fresh one!";
        break;

      case "worldsearch.noresults.member":
        text = "You aren't a member of any worlds right now.";
        break;

      case "worldsearch.noresults.friends":
        text = "None of your friends are visible right now, but they might be in incognito mode somewhere.";
        break;

      case "worldsearch.noresults.search":
        text = "No worlds found.";
        break;
    }

    // Each marker is replaced everywhere it occurs, in order $1, $2, $3, so text inserted for $1
    // that contains "$2" is itself replaced by the second argument.
    if (one != null) {
      text = text.Replace("$1", one);
    }
    if (two != null) {
      text = text.Replace("$2", two);
    }
    if (three != null) {
      text = text.Replace("$3", three);
    }
    
    return text;
  }
}
