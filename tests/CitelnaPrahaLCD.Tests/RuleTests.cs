/*
 * Checks small rules one at a time: how raw bus values become display texts, when a payload
 * revision grows, how the frame queue drops older frames, how mip levels are sized and averaged,
 * and which flags let a texture be published or promoted or a cleanup run. Each test builds its
 * own objects and shares no state with the others.
 */
namespace CitelnaPrahaLCD.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Display_state_and_panel_texts_from_the_bus_variables()
    {
        // 22.5 comes back as "23", so a half rounds up. Nonbreaking spaces, tabs and doubled
        // spaces collapse to single spaces, and the ends are trimmed. The last two values, 25 and
        // -3, come back as 23 and 0.
        DisplayState state = DisplayState.Create(22.5, 9, "  Letňany\u00A0\u00A0<C>\t", "Muzeum  <A>", "Muzeum  <A>", 0.5, 25, -3);
        Assert.Equal(new DisplayState("23", "Letňany <C>", "Muzeum <A>", "Muzeum <A>", true, 23, 0), state);
        // A line of 0.4 gives "9", the second value. When both values are unusable (NaN and
        // infinity), the text is a dash.
        Assert.Equal("9", DisplayState.Create(0.4, 9, "", "", "", 0.49, 7, 5).Line);
        Assert.Equal("—", DisplayState.Create(double.NaN, double.PositiveInfinity, "", "", "", double.NaN, 7, 5).Line);
        // A line text keeps seven characters plus an ellipsis, and a destination keeps 71 plus an
        // ellipsis.
        Assert.Equal("1234567…", DisplayState.Create(123456789, 0, "", "", "", 0, 7, 5).Line);
        Assert.Equal(new string('x', 71) + "…", DisplayState.Create(1, 0, new string('x', 80), "", "", 0, 7, 5).Destination);
        // A value of 0.5 counted as at the stop in the first case; 0.49 does not.
        Assert.False(DisplayState.Create(1, 0, "", "", "", 0.49, 7, 5).AtStop);

        // The two equal stop texts appear once, followed by the destination.
        Assert.Equal(["Muzeum <A>", "Letňany <C>"], PanelTelemetry.Stops(state));
        Assert.Equal("Muzeum", PanelTelemetry.StopName("Muzeum  <A> _"));
        // A name with no mark gives 0.
        Assert.Equal([0, 1, 2, 10, 5], new[] { "Hloubětín", "Muzeum <A>", "Florenc [ b ]", "Nádraží_<C>", "Kbely _" }.Select(PanelTelemetry.TransferInfo));
    }

    [Fact]
    public void Payload_revision_grows_only_when_something_changed()
    {
        // Publishing the same values again returns false, raises no Changed event and leaves the
        // revision alone. Only the first and third calls count, so the revision ends at 2.
        var store = new PanelPayloadStore();
        int changed = 0;
        store.Changed += (_, _) => changed++;

        Assert.True(store.Publish(true, "cfg", "{}"));
        Assert.False(store.Publish(true, "cfg", "{}"));
        Assert.True(store.Publish(false, "cfg", "{}"));

        Assert.Equal(new PanelPayload(2, false, "cfg", "{}"), store.Current);
        Assert.Equal(2, changed);
        // A null config is rejected rather than stored.
        Assert.Throws<ArgumentNullException>(() => store.Publish(true, null!, "{}"));
    }

    [Fact]
    public async Task Frame_queue_keeps_the_newest_frame()
    {
        var queue = new PanelFrameQueue();
        PanelFrame first = PanelFrame.Rent(1);
        // Publishing a second frame before any read disposes the first, so its pixels can no
        // longer be reached.
        queue.PublishLatest(first);
        queue.PublishLatest(PanelFrame.Rent(2, clear: true, isBlack: true));

        Assert.Throws<ObjectDisposedException>(() => first.Pixels);
        Assert.True(queue.TryRead(out PanelFrame newest));
        Assert.Equal((2L, (byte)0, (byte)255), (newest.Sequence, newest.Pixels.Span[0], newest.Pixels.Span[3]));
        // Reading takes the frame out, which leaves the queue empty.
        Assert.False(queue.TryRead(out _));

        await queue.DisposeAsync();
        PanelFrame late = PanelFrame.Rent(3);
        // After the queue is disposed, a published frame is not kept; it is disposed at once.
        queue.PublishLatest(late);
        Assert.Throws<ObjectDisposedException>(() => late.Pixels);
    }

    [Fact]
    public void Mip_levels()
    {
        // Without the base level, the chain runs from level 1 to level 9, halving each side and
        // rounding down, at 4 bytes per pixel. Level 1 is 500 x 330 and takes 500 * 330 * 4 = 660
        // 000 bytes at offset 0. Level 9 is 1 x 1 and its 4 bytes end the 879 416-byte buffer.
        var lower = new BgraMipBatch(1000, 660, includeBaseLevel: false);
        Assert.Equal(9, lower.Levels.Count);
        Assert.Equal(new BgraMipBatch.MipLevel(1, 500, 330, 0, 660_000), lower.Levels[0]);
        Assert.Equal(new BgraMipBatch.MipLevel(9, 1, 1, 879_412, 4), lower.Levels[8]);
        Assert.Equal(879_416, lower.Pixels.Length);
        // The count is the number of halvings of the larger side down to 1, base included. 1000,
        // 500, 250, 125, 62, 31, 15, 7, 3, 1 gives 10, and 5, 2, 1 gives 3.
        Assert.Equal((10, 3), (BgraMipBatch.CalculateLevelCount(1000, 660), BgraMipBatch.CalculateLevelCount(5, 3)));

        var batch = new BgraMipBatch(2, 2);
        // Level 1 of a 2 x 2 image averages the four pixels byte by byte and rounds. (1+2+2+2)/4 =
        // 1.75 gives 2, (0+0+0+255)/4 = 63.75 gives 64, and (10+20+30+41)/4 = 25.25 gives 25.
        batch.Build([1, 0, 255, 10, 2, 0, 255, 20, 2, 0, 255, 30, 2, 255, 255, 41]);
        Assert.Equal([2, 64, 255, 25], batch.Pixels.Skip(16));
        // Build needs the full base level, and 12 bytes fall short of the 16 that a 2 x 2 image
        // takes.
        Assert.Throws<ArgumentException>(() => batch.Build(new byte[12]));

        Assert.Equal(
            [10u, 0x4000000Au, 0x80000000u],
            [OmsiTextureMipSupport.SelectTextureLevels(false), OmsiTextureMipSupport.SelectTextureLevels(false, true), OmsiTextureMipSupport.SelectTextureLevels(true, true)]);
        Assert.True(OmsiTextureMipSupport.HasNativeAutogen(0x4F480001) && OmsiTextureMipSupport.HasManagedExplicitMipmaps(0x4F480002));
        Assert.False(OmsiTextureMipSupport.HasNativeAutogen(0x4F490001) || OmsiTextureMipSupport.HasManagedExplicitMipmaps(0x4F480001));
        Assert.Throws<ArgumentOutOfRangeException>(() => OmsiTextureMipSupport.EncodeManagedLevels(0));
    }

    [Fact]
    public void Publication_fences()
    {
        // Publishing needs the first two generations equal, the flag set and the last two counts
        // equal; breaking any one of these blocks it.
        Assert.True(D3DGenerationFence.CanPublish(3, 3, true, 10, 10));
        Assert.False(D3DGenerationFence.CanPublish(3, 4, true, 10, 10));
        Assert.False(D3DGenerationFence.CanPublish(3, 3, false, 10, 10));
        Assert.False(D3DGenerationFence.CanPublish(3, 3, true, 9, 10));

        // Promotion passes with 2 against 3 but fails with -1 or with 3. It also fails when the
        // last flag is false.
        Assert.True(ManagedTextureResetPolicy.CanPromote(true, true, 2, 3, true, true, true, true));
        Assert.False(ManagedTextureResetPolicy.CanPromote(true, true, -1, 3, true, true, true, true));
        Assert.False(ManagedTextureResetPolicy.CanPromote(true, true, 3, 3, true, true, true, true));
        Assert.False(ManagedTextureResetPolicy.CanPromote(true, true, 2, 3, true, true, true, false));

        var barrier = new D3DOperationBarrier();
        var pending = new TaskCompletionSource<bool>();
        bool cleaned = false;
        // With nothing pending, the cleanup is neither deferred nor run, since cleaned is still
        // false further down.
        Assert.False(barrier.DeferUntilCompletion(() => cleaned = true));
        barrier.Remember(pending.Task, 5);
        // Only one operation may be remembered at a time.
        Assert.Throws<InvalidOperationException>(() => barrier.Remember(new TaskCompletionSource<bool>().Task, 6));
        Assert.True(barrier.Blocks && barrier.OperationGeneration == 5 && barrier.DeferUntilCompletion(() => cleaned = true));
        Assert.False(cleaned);
        pending.SetResult(true);
        // Once the remembered task has finished, draining runs the deferred cleanup, lifts the
        // block and resets the generation to -1.
        barrier.DrainCompleted();
        Assert.True(cleaned && !barrier.Blocks && barrier.OperationGeneration == -1);

        var order = new List<string>();
        // The rear detach runs first. The front's exception is caught and recorded as a failed
        // front detach, so the result is not fully detached and nothing is thrown.
        BindingDetachResult result = BindingDetachResult.Execute(
            () => { order.Add("front"); throw new InvalidOperationException(); },
            () => { order.Add("rear"); return true; });
        Assert.Equal((false, true, false), (result.FrontDetached, result.RearDetached, result.FullyDetached));
        Assert.Equal(["rear", "front"], order);
    }
}
