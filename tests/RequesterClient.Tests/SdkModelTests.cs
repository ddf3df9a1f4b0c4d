using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Remote.Sdk.Models;
using Remote.Sdk.Stream;
using TeleService.Shared.ApiModel;
using Xunit;

namespace RequesterClient.Tests
{
    public class SdkModelTests
    {
        [Fact]
        public void PagedModelReadsThroughItsConstructor()
        {
            var json = "{\"pageList\":[{\"id\":\"5f1c9a8e-2b7d-4c1e-9d3a-0a1b2c3d4e5f\",\"brand\":\"B\",\"region\":\"EU\"}],\"totalCount\":7,\"page\":2,\"pageSize\":1}";

            var page = JsonConvert.DeserializeObject<PagedModel<RealmData>>(json);

            Assert.Equal(7UL, page.TotalCount);
            Assert.Equal(2, page.Page);
            Assert.Equal("EU", Assert.Single(page.PageList).Region);
        }

        [Fact]
        public void UserWithoutARequiredFieldIsRefused()
        {
            var json = "{\"accountId\":\"5f1c9a8e-2b7d-4c1e-9d3a-0a1b2c3d4e5f\",\"email\":\"a@b.c\"}";

            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<User>(json));
        }

        [Fact]
        public void UploadPartReportsTheBytesRead()
        {
            var sent = new List<long>();
            var part = new UploadStreamPart(new MemoryStream(new byte[10000]), "a.bin", "application/octet-stream", sent.Add);

            part.Value.CopyTo(Stream.Null, 4096);

            Assert.Equal(10000, sent[^1]);
            Assert.True(sent.Count > 1);
        }
    }
}
