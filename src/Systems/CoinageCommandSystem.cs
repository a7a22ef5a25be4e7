/*
 * Registers the server-only coin chat command, which requires a player caller with the
 * controlserver privilege. The design and shape subcommands list stored entries eight per page or
 * delete one by id, fetching the databases from CoinageModSystem on every call; the admin
 * subcommand sends a NetworkOpenDialog packet over the mod network channel to the caller. Every
 * handler answers with a TextCommandResult whose message is built from LangUtils strings.
 */
using System;
using System.Linq;
using Coinage.Database;
using Coinage.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Coinage.Systems;

internal class CoinageCommandSystem : ModSystem
{
  private ICoreAPI _api;

  public override bool ShouldLoad(EnumAppSide forSide) =>
    forSide == EnumAppSide.Server;

  public override void StartServerSide(ICoreServerAPI api)
  {
    base.StartServerSide(api);

    _api = api;

    // Tree: coin design list, coin design delete, coin shape list, coin shape delete and coin
    // admin; the optional page defaults to 1, while id is required and must be at least 0.
    _api
      .ChatCommands.Create("coin")
      .RequiresPlayer()
      .RequiresPrivilege(Privilege.controlserver)
      .BeginSubCommand("design")
      .BeginSubCommand("list")
      .WithDescription(LangUtils.Get("cmd-desc-list-design"))
      .WithArgs(new IntArgParser("page", 1, int.MaxValue, 1, false))
      .HandleWith(HandleListDesigns)
      .EndSubCommand()
      .BeginSubCommand("delete")
      .WithDescription(LangUtils.Get("cmd-desc-delete-design"))
      .WithArgs(new IntArgParser("id", 0, int.MaxValue, -1, true))
      .HandleWith(HandleDeleteDesign)
      .EndSubCommand()
      .EndSubCommand()
      .BeginSubCommand("shape")
      .BeginSubCommand("list")
      .WithDescription(LangUtils.Get("cmd-desc-list-design"))
      .WithArgs(new IntArgParser("page", 1, int.MaxValue, 1, false))
      .HandleWith(HandleListShapes)
      .EndSubCommand()
      .BeginSubCommand("delete")
      .WithDescription(LangUtils.Get("cmd-desc-delete-design"))
      .WithArgs(new IntArgParser("id", 0, int.MaxValue, -1, true))
      .HandleWith(HandleDeleteShape)
      .EndSubCommand()
      .EndSubCommand()
      .BeginSubCommand("admin")
      .RequiresPrivilege(Privilege.controlserver)
      .WithDescription(LangUtils.Get("cmd-desc-admin"))
      .HandleWith(HandleOpenAdminPanel)
      .EndSubCommand();
  }

  /// <summary>
  /// Sends the packet to the calling player only and replies with an empty success message; the
  /// cast to IServerPlayer depends on RequiresPlayer having ensured a player caller.
  /// </summary>
  private TextCommandResult HandleOpenAdminPanel(TextCommandCallingArgs args)
  {
    (_api.Network.GetChannel(Constants.ModNetwork) as IServerNetworkChannel).SendPacket(new Packets.NetworkOpenDialog(), args.Caller.Player as IServerPlayer);
    return new TextCommandResult()
    {
      Status = EnumCommandStatus.Success,
      StatusMessage = string.Empty,
    };
  }

  /// <summary>
  /// Pages are 1-based with eight entries each; the parser bounds the argument only from below, so
  /// the upper limit comes from the live count here.
  /// </summary>
  private TextCommandResult HandleListDesigns(TextCommandCallingArgs args)
  {
    int page = Convert.ToInt32(args.Parsers[0].GetValue());

    CoinDesignDB db = _api.ModLoader.GetModSystem<CoinageModSystem>(
      true
    ).CoinDesignDB;
    int count = db.CountCoinDesigns();

    int pageSize = 8;
    // Rounds up so a partial page counts: 17 designs give ceil(17 / 8) = 3 pages, the last holding
    // one entry.
    int totalPages = (int)Math.Ceiling(count / (double)pageSize);

    // With no designs stored totalPages is 0, so even page 1 is reported as invalid.
    if (page > totalPages || totalPages == 0)
    {
      return new TextCommandResult
      {
        Status = EnumCommandStatus.Error,
        StatusMessage = LangUtils.Get("cmd-error-invalid-page", totalPages),
      };
    }

    // Skips (page - 1) * 8 rows, so page 3 starts at offset 16.
    var entriesRead = db.GetCoinDesigns((page - 1) * pageSize, pageSize);

    // A null or empty read falls back to the no-entries text; a null creator is shown as unknown.
    string entries =
      entriesRead is { } && entriesRead.Any()
        ? string.Join(
          "\n",
          entriesRead.Select(ct =>
            LangUtils.Get(
              "cmd-list-entry",
              ct.Id,
              ct.Name,
              ct.CreatedBy ?? "unknown"
            )
          )
        )
        : LangUtils.Get("cmd-list-no-entries-design");

    string header = LangUtils.Get("cmd-list-title-design");
    string pageInfo = LangUtils.Get("cmd-list-pages", page, totalPages);

    string navigation = string.Empty;
    // A single page gets no links; the first page shows only next, the last only previous, and
    // middle pages both joined by a pipe.
    if (totalPages > 1)
    {
      if (page == 1)
      {
        navigation = LangUtils.Get("cmd-list-next-design", page + 1);
      }
      else if (page == totalPages)
      {
        navigation = LangUtils.Get("cmd-list-prev-design", page - 1);
      }
      else
      {
        navigation =
          LangUtils.Get("cmd-list-prev-design", page - 1)
          + " | "
          + LangUtils.Get("cmd-list-next-design", page + 1);
      }
    }

    string footerInfo =
      string.IsNullOrEmpty(navigation) ? pageInfo : pageInfo + "   " + navigation;

    // Line breaks put the header, the entry list and the footer on separate lines in chat.
    string final = $"<br>{header}<br>{entries}<br>{footerInfo}";

    return new TextCommandResult
    {
      Status = EnumCommandStatus.Success,
      StatusMessage = final,
    };
  }

  /// <summary>
  /// Same paging, bounds check and layout as HandleListDesigns, over the shape database with shape
  /// language keys.
  /// </summary>
  private TextCommandResult HandleListShapes(TextCommandCallingArgs args)
  {
    int page = Convert.ToInt32(args.Parsers[0].GetValue());

    CoinShapeDB db = _api.ModLoader.GetModSystem<CoinageModSystem>(
      true
    ).CoinShapeDB;
    int count = db.CountCoinShapes();

    int pageSize = 8;
    int totalPages = (int)Math.Ceiling(count / (double)pageSize);

    if (page > totalPages || totalPages == 0)
    {
      return new TextCommandResult
      {
        Status = EnumCommandStatus.Error,
        StatusMessage = LangUtils.Get("cmd-error-invalid-page", totalPages),
      };
    }

    var entriesRead = db.GetCoinShapes((page - 1) * pageSize, pageSize);

    string entries =
      entriesRead is { } && entriesRead.Any()
        ? string.Join(
          "\n",
          entriesRead.Select(ct =>
            LangUtils.Get(
              "cmd-list-entry",
              ct.Id,
              ct.Name,
              ct.CreatedBy ?? "unknown"
            )
          )
        )
        : LangUtils.Get("cmd-list-no-entries-shape");

    string header = LangUtils.Get("cmd-list-title-shape");
    string pageInfo = LangUtils.Get("cmd-list-pages", page, totalPages);

    string navigation = string.Empty;
    if (totalPages > 1)
    {
      if (page == 1)
      {
        navigation = LangUtils.Get("cmd-list-next-shape", page + 1);
      }
      else if (page == totalPages)
      {
        navigation = LangUtils.Get("cmd-list-prev-shape", page - 1);
      }
      else
      {
        navigation =
          LangUtils.Get("cmd-list-prev-shape", page - 1)
          + " | "
          + LangUtils.Get("cmd-list-next-shape", page + 1);
      }
    }

    string footerInfo =
      string.IsNullOrEmpty(navigation) ? pageInfo : pageInfo + "   " + navigation;

    string final = $"<br>{header}<br>{entries}<br>{footerInfo}";

    return new TextCommandResult
    {
      Status = EnumCommandStatus.Success,
      StatusMessage = final,
    };
  }

  /// <summary>
  /// The shape is looked up first so a missing id gets its own error and the success text can name
  /// the deleted entry.
  /// </summary>
  private TextCommandResult HandleDeleteShape(TextCommandCallingArgs args)
  {
    int id = Convert.ToInt32(args.Parsers[0].GetValue());

    CoinShapeDB db = _api.ModLoader.GetModSystem<CoinageModSystem>(
      true
    ).CoinShapeDB;

    var entry = db.GetCoinShape(id);
    if (entry == null)
    {
      return new TextCommandResult
      {
        Status = EnumCommandStatus.Error,
        StatusMessage = LangUtils.Get("cmd-fail-shapenotfound", id),
      };
    }

    // A false result from the database is reported as a delete failure, separate from the
    // not-found case.
    bool success = db.DeleteCoinShape(id);

    if (!success)
    {
      return new TextCommandResult
      {
        Status = EnumCommandStatus.Error,
        StatusMessage = LangUtils.Get("cmd-delete-fail-shape", id),
      };
    }

    return new TextCommandResult
    {
      Status = EnumCommandStatus.Success,
      StatusMessage = LangUtils.Get("cmd-delete-success-shape", id, entry.Name),
    };
  }

  /// <summary>
  /// Follows HandleDeleteShape for designs: look up, delete, then report with the entry's name.
  /// </summary>
  private TextCommandResult HandleDeleteDesign(TextCommandCallingArgs args)
  {
    int id = Convert.ToInt32(args.Parsers[0].GetValue());

    CoinDesignDB db = _api.ModLoader.GetModSystem<CoinageModSystem>(
      true
    ).CoinDesignDB;

    var entry = db.GetCoinDesign(id);
    if (entry == null)
    {
      return new TextCommandResult
      {
        Status = EnumCommandStatus.Error,
        StatusMessage = LangUtils.Get("cmd-fail-designnotfound", id),
      };
    }

    bool success = db.DeleteCoinDesign(id);
    if (!success)
    {
      return new TextCommandResult
      {
        Status = EnumCommandStatus.Error,
        StatusMessage = LangUtils.Get("cmd-delete-fail-design", id),
      };
    }

    return new TextCommandResult
    {
      Status = EnumCommandStatus.Success,
      StatusMessage = LangUtils.Get("cmd-delete-success-design", id, entry.Name),
    };
  }
}
