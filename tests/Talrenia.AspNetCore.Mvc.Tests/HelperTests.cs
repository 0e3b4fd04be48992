/*
 * Unit tests that call the library's static helpers directly, with no host: JSON date converters
 * and a contract resolver, select-list comparison and code lists, decimal powers, JWT round trips,
 * ModelState extensions, time pickers, and small parsing and HTML helpers. Each test builds its
 * own inputs. The code-list test reads the seven rows from TestDb.Seeded, and its expected orders
 * are traced from those rows.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Merlin.Helpers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Talrenia.AspNetCore.Mvc.Json.Converters;
using Talrenia.Common.Validation;

namespace Talrenia.AspNetCore.Mvc.Tests
{
    public class HelperTests
    {
        public class Stamp
        {
            public DateTime? At { get; set; }
        }

        [Fact]
        public void UtcConverter_WritesOneUtcInstantForEveryKindAndReadsItBack()
        {
            var utc = new DateTime(2024, 3, 5, 13, 4, 5, DateTimeKind.Utc);
            // The same instant is given as Utc, as Local, and as Unspecified with the Utc ticks.
            // All three must write the same Z string, so a local time is shifted to UTC and an
            // unspecified one is taken as already UTC.
            foreach (var value in new[] { utc, utc.ToLocalTime(), DateTime.SpecifyKind(utc, DateTimeKind.Unspecified) })
                Assert.Equal("{\"At\":\"2024-03-05T13:04:05.0000000Z\"}", JsonConvert.SerializeObject(new Stamp { At = value }, new UTCDateTimeConverter()));

            // The value read back is compared after ToUniversalTime, so this checks the instant
            // and not the Kind the converter returns.
            Assert.Equal(utc, JsonConvert.DeserializeObject<Stamp>("{\"At\":\"2024-03-05T13:04:05Z\"}", new UTCDateTimeConverter())!.At!.Value.ToUniversalTime());
            Assert.Null(JsonConvert.DeserializeObject<Stamp>("{\"At\":null}", new NoZoneDateTimeConverter())!.At);
            // NoZoneDateTimeConverter writes only the date, in yyyy/MM/dd form, and drops the
            // 13:04:05 time.
            Assert.Equal("{\"At\":\"2024/03/05\"}", JsonConvert.SerializeObject(new Stamp { At = utc }, new NoZoneDateTimeConverter()));
            Assert.Equal(utc.Date, JsonConvert.DeserializeObject<Stamp>("{\"At\":\"2024/03/05\"}", new NoZoneDateTimeConverter())!.At);
        }

        public class Entity
        {
            public int Id { get; set; }
            /// <summary>
            /// Parent and Children are navigations marked with ForeignKey and InverseProperty.
            /// Hidden and AlsoHidden carry the Newtonsoft and System.Text.Json ignore attributes.
            /// </summary>
            [ForeignKey("Id")] public Entity? Parent { get; set; }
            [InverseProperty("Parent")] public List<Entity>? Children { get; set; }
            [JsonIgnore] public string? Hidden { get; set; }
            [System.Text.Json.Serialization.JsonIgnore] public string? AlsoHidden { get; set; }
        }

        [Fact]
        public void IgnoreForeignKeyResolver_DropsRelatedAndIgnoredProperties()
        {
            var entity = new Entity { Id = 1, Parent = new Entity(), Children = new(), Hidden = "h", AlsoHidden = "a" };
            // All four other properties are non-null, so their absence from {"Id":1} comes from
            // the resolver and not from null handling.
            Assert.Equal("{\"Id\":1}", JsonConvert.SerializeObject(entity, new JsonSerializerSettings { ContractResolver = new IgnoreForeignKeyResolver() }));
        }

        [Fact]
        public void SelectListValueCompare_ComparesValuesOnly()
        {
            var items = new[] { new SelectListItem("a", "1"), new SelectListItem("b", "1"), new SelectListItem("c", null), new SelectListItem("d", "") };
            // Distinct keeps the first of each equal group: b repeats a's value 1, and d's empty
            // value counts as equal to c's null. Texts play no part.
            Assert.Equal(new[] { "a", "c" }, items.Distinct(new SelectListValueCompare()).Select(i => i.Text));
        }

        [Fact]
        public void MathPow_RaisesDecimals()
        {
            Assert.Equal(1024m, MathT.Pow(2m, 10m));
            // A fractional exponent works too: 2.25 to the power 0.5 is 1.5.
            Assert.Equal(1.5m, MathT.Pow(2.25m, 0.5m));
        }

        [Fact]
        public void JwtHelper_ValidatesItsOwnTokensOnly()
        {
            var helper = new JwtHelper("a secret of thirty-two bytes or more", "talrenia");
            Assert.Equal("u1", helper.ValidateToken(helper.GenerateToken("u1")).Identity!.Name);

            var other = new JwtHelper("another secret of thirty-two bytes!!", "talrenia");
            // The issuer is the same but the secret differs, so validation fails; only some
            // exception is required.
            Assert.ThrowsAny<Exception>(() => helper.ValidateToken(other.GenerateToken("u1")));
            // An empty token is rejected with ArgumentNullException rather than treated as a
            // validation failure.
            Assert.Throws<ArgumentNullException>(() => helper.ValidateToken(""));
        }

        [Fact]
        public void ModelStateHelpers_ReportAndCarryErrors()
        {
            var state = new ModelStateDictionary();
            // Name gets a value but no error, so it appears only in helpers that list every key.
            state.SetModelValue("Name", "n", "n");
            state.AddModelError("Address", "bad");
            state.AddModelError(new ModelValidationException("AddressLine1", "missing"));

            // ModelStateErrors keeps only keys that have errors, so Name is left out.
            Assert.Equal(new[] { "Address", "AddressLine1" }, state.ModelStateErrors().Keys.OrderBy(k => k));
            Assert.Equal(new[] { "Address", "AddressLine1", "Name" }, state.ToDictionaryStringArray().Keys.OrderBy(k => k));
            // ToJson lists every key under Status ERROR, with an empty array for Name. An empty
            // dictionary gives just {}.
            Assert.Equal("{\"Status\":\"ERROR\",\"Errors\":{\"Name\":[],\"Address\":[\"bad\"],\"AddressLine1\":[\"missing\"]}}", JsonConvert.SerializeObject(state.ToJson().Value));

            var copy = new ModelStateDictionary();
            copy.AddModelErrors(state.ToModelStateTracker().Errors);
            copy.AddModelErrors(new Dictionary<string, IReadOnlyCollection<string>> { ["Address"] = new[] { "bad" } });
            // Errors from the tracker and from the plain dictionary are appended, not merged, so
            // Address holds bad twice.
            Assert.Equal(new[] { "bad", "bad" }, copy["Address"]!.Errors.Select(e => e.ErrorMessage));

            // Keys are matched by prefix, so both Address and AddressLine1 go, which leaves no
            // errors.
            state.RemoveStartsWith("Address");
            Assert.Equal(new[] { "Name" }, state.Keys);
            Assert.Empty(state.ModelStateErrors());
            Assert.Equal("{}", JsonConvert.SerializeObject(new ModelStateDictionary().ToJson().Value));
        }

        [Fact]
        public void TimeHelpers_ListTimesAndJoinDateAndTime()
        {
            var picker = ExtensionMethods.TalreniaTimePicker<object>(null!, "Start", 15).ToString();
            // A 15-minute step gives 24 × 60 / 15 = 96 options, starting at 00:00. The input and
            // datalist ids are built from the name Start.
            Assert.Equal(96, picker.Split("<option").Length - 1);
            Assert.StartsWith("<input list=\"StartList\" id=\"StartListValue\" class=\"form-control\" /><datalist id=\"StartList\"><option value=\"00:00\">", picker);

            var values = ExtensionMethods.GetTimePickerValues(30);
            Assert.Equal(48, values.Count);
            // At a 30-minute step, index 27 is 27 × 30 = 810 minutes, which is 13:30, shown in
            // 12-hour form as 01:30 PM.
            Assert.Equal(("01:30 PM", "13:30"), (values[27].Text, values[27].Value));

            // The date comes from the first argument and the hour and minute from the second. Its
            // 59 seconds are dropped.
            Assert.Equal(new DateTime(2024, 3, 5, 13, 30, 0), ExtensionMethods.CalculateDateTime(new DateTime(2024, 3, 5, 9, 0, 0), new DateTime(1, 1, 1, 13, 30, 59)));
            Assert.Null(ExtensionMethods.CalculateDateTime(null, DateTime.Now));
        }

        [Fact]
        public void CodeLists_ListActiveCodesInOrderWithBlankAndInvalid()
        {
            using var db = TestDb.Seeded();
            // The filter and inactive row 7 leave rows 2 to 6. These sort by Sequence (0: rows 3
            // and 6; 1: row 4; 2: rows 2 and 5) and then by Description, so row 6, Code 2, comes
            // before row 3, Code 5. C9 matches no row and is appended as invalid, and the blank
            // item comes first.
            var codes = ExtensionMethods.GetCodes(db.Codes, "C9", ShowInvalid: true, ShowBlank: true, Filter: c => c.Id > 1);
            Assert.Equal(new[] { "", "C6", "C3", "C4", "C5", "C2", "C9" }, codes.Select(c => c.Value));
            Assert.Equal(new[] { "", "Code 2", "Code 5", "Code 4", "Code 3", "Code 6", "C9 - Invalid" }, codes.Select(c => c.Text));
            Assert.Equal("C3", ExtensionMethods.GetCodes(db.Codes, ShowCode: true)[1].Text);

            // Sys codes use SysValue in the same order. S1 exists, so no invalid entry is added.
            Assert.Equal(new[] { "S6", "S3", "S4", "S1", "S5", "S2" }, ExtensionMethods.GetSysCodes(db.Codes, "S1", ShowInvalid: true).Select(c => c.Value));

            // Kind odd keeps rows 1, 3, 5 and 7, inactive row 7 included. The order C7, C5, C3, C1
            // follows their descriptions Code 1 to Code 7, not Sequence.
            var fields = ExtensionMethods.GetFieldCodes(db.Codes, c => new SelectListItem(c.Description, c.Code), c => c.Kind == "odd", "C1", ShowInvalid: true);
            Assert.Equal(new[] { "C7", "C5", "C3", "C1" }, fields.Select(c => c.Value));

            var list = new List<SelectListItem> { new("a", "") };
            // The list already holds an empty-valued item, and the result has one empty value
            // followed by the missing x.
            Assert.Equal(new[] { "", "x" }, ExtensionMethods.GetSelectList(list, "x", ShowInvalid: true, ShowBlank: true).Select(c => c.Value));
        }

        [Fact]
        public async Task SmallHelpers_ParseRunAndRender()
        {
            Assert.Equal(12, "12".TryParseInt());
            Assert.Null("1x".TryParseInt());

            var seen = new System.Collections.Concurrent.ConcurrentBag<int>();
            // Each body runs once, so the values sum to 1 + … + 5 = 15. The concurrent bag lets
            // bodies add at the same time.
            await ExtensionMethods.ParallelForEachAsync(Enumerable.Range(1, 5), new ParallelOptions(), async i => { await Task.Yield(); seen.Add(i); });
            Assert.Equal(15, seen.Sum());

            Assert.Equal(System.Diagnostics.Debugger.IsAttached, ExtensionMethods.IsDebug(null!));
            Assert.Equal("<span  class=\"fa-solid fa-circle-notch talrenia-spin hidden\" ></span>", ExtensionMethods.TalreniaSpinner(null!).ToString());
            // Passing true switches the prefix class from fa-solid to fa, and the given id is
            // written in single quotes.
            Assert.Equal("<span id='s' class=\"fa fa-spinner talrenia-spin hidden\" ></span>", ExtensionMethods.TalreniaSpinner(null!, "fa-spinner", true, "s").ToString());
        }
    }
}
