using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class P4759Tests
    {
        // Self-signed RSA test certificates with their keys (PKCS #12, password "test"), subjects
        // CN=node1/alice/mallory, O=contingent1.
        const string HostPfx =
            "MIIJcQIBAzCCCTcGCSqGSIb3DQEHAaCCCSgEggkkMIIJIDCCA9cGCSqGSIb3DQEHBqCCA8gwggPEAgEAMIIDvQYJKoZIhvcN"
            + "AQcBMBwGCiqGSIb3DQEMAQMwDgQIjXNr/o9vV7YCAggAgIIDkBExb+3mRiunUvLLd2ZWVrJ4tGN403oNy2HJogd1dsAAeDa7"
            + "C9FHHvq4liHO0LTMpUYCRScShd622AXzrmCmctqC8j4/QzoLaGckkzzTAuhNItL80KmMC93SpdiFCkB389YzqqTl9/dy9y6r"
            + "GvonUkGYLJd7P/x85WEQ3bAmRZqsK8HoQs5S78cJ7QIdJmb1FQlP/nRFli/8eo420PtKMpU/3K5k0oukt4QUAD5JV4/zqS5s"
            + "/TiuAWp5oTGWUEE/ee8dNriFnGR1ukdhKF4MEELvzaFV+gxQsM8BxKk4cHF8ePY9gfBdB9AJz4O2LuWOjVGQgbdgFAdXCMGf"
            + "8BJ38SihontBFUBkWlRKoYXe8LW0BVAB2JBHzeJWMn4ruLLGyymPXvjOGxAsqYqxyAQnO/1Aq3YZkgBHlPvHo623v3LvTfuE"
            + "HqC+fnccGUl+sVUN6C6sg0BMUAhiyQPyYij5PaqaRDHiqcaGHrSwZhg4vBniBGguHSZATf8cNk+7dX7qgmrZYIEYpZH6wkuE"
            + "5SyKhV6n7lQn1owt5htltONDnQyabjQrfp7B5fcbrYfBFFFb+JLQNVw+B8pdUC6Of67hbkKgWSnVondY3zz33wsNaH+xlq5f"
            + "kl43O3NNPFwsyp9u/NHlHtIoWr13I5kUi5WNY8RsOhhOJpNGOPztylWnzESyMUPJEMcr3qN9/Wf2aIgMu32aTd3fNrJwSDeS"
            + "xLepR5p1AH8+7ovc7NJ5iUd9msHEfzbVM4LRGoI3pQRkVSaYZ4OqT7aVsu7yD7Os6ybqRrqU9Ldwmdozt4ICCaIXAP52/3Ka"
            + "72+qqWkmRi6SG76Ncj0KLMGKhPQIzvSbLgSusH+yn3JGBhawcmbqq6Z2CHwh4DU4HAM6vo/bD7puzf+6Aj5YMUxbz/3ia+6c"
            + "oBFW7H8K1xun9Ead6xTFv8x3yCWljBWzGJn/Tq2jW11i9Lnr18ZgTQhgJyEWL6JO2aVq1uhO2Kb+4lqvCbHXYUM82uuBnA9n"
            + "34FfZ/BgB6KzX7DpbXgQ1jAkMboQmHLlWuhewM8DAOnpKbG+M9LBCZMkUw6aMS5YwqZ2cbLPmLmyuziQGyIbEubYtD7/5wQa"
            + "ZsEuEsXKBGZvHJJi6EKaz6VzjdFTHM2GC6H2hXSr3Kq/NkRCBPw/Giyw7bayw3TqsAa1iRuuYB9HvrLdcMJFcc4LPtGCKG7B"
            + "yqgibbn1DDaV0FDo5TCCBUEGCSqGSIb3DQEHAaCCBTIEggUuMIIFKjCCBSYGCyqGSIb3DQEMCgECoIIE7jCCBOowHAYKKoZI"
            + "hvcNAQwBAzAOBAi+NkAkHuz8BgICCAAEggTI/VZhSzO3LU//1Yo+SEY4DyTTisUTAJYC2cSGEMO9iGC+dFbb4AAwmVxQqXZP"
            + "k/jsri2m8eZAlbyCR12L9VyEaIgVd5uvjrc7PPwoRPLYoWcb3/fwQ2dn6VtcWiNBy3jn4LYhwuRroBi6eS7NqNieGoNXh/D8"
            + "6Y/C7EIKiIiEfLseOigF13qztb5jexGmRhxZZG65TOE1hxWVqDgkyhpUocru0AFkNk2o5aqalaevXGUEYC0n8NqrXcWcZh31"
            + "F/iXA0N1E59WtvWU/6zGVRv+08hMQEbBTpNT/LkhX3Ofxu7NdJaNBnmUUWt/Nz16aR2LCFffGFtg0a221WTw1NZLE8ptdpUZ"
            + "V/e2ehlN5pnDMT+7OsGCJzZw0lmr8AZ0gowMXFhVyzI2DAl2ThFQsmS4P9YZy6KlAsgaJf3Jsj4LI4REIPNtGKU2n8rgkZUl"
            + "jN9Al23k3I22TuhTpwj8ZOMnSVBcjbHViQryxQUAY7IFf2WCZqz2BukFipY0nnViOEtU5X8m18ne2OowaE14Q9or74MhgJpx"
            + "bs9apxQcdG+VicBh1O3hE0BGpsHCGfbP/NEJfqtktsXstaas8XivEZ3sogqi10sMBHpapN+oX/eVbjrsZKa9JHyFWjhrEaWN"
            + "GWiwFa5+x1OshUvRysZNDI/InWAWnKH+srBYq6Ux4sFqlAas9m9FCp5Cdz8p61Hu/6zoWmM9xOFbGlZEg5a85hF1fqYPKedQ"
            + "9Qvik9FmcssnhDQnWZNI0V9+vLbjbR2emb8Yrv4MIJ0G5mlRBVUtPOME78EDUQzFJGEpITUNeSsx7p+C2vpnY1eh29knwDbm"
            + "c1rYxbJSo9LN/e7M7tDHxbsVAIcJd6GekNsH67FWNSDtu/2xYnZaq8AE9xrt0Z1iWwT9zinGLMLBWmYSTy30fV97FmHzT2Lz"
            + "r+yYfQZY77kY8C1KqhfY9cd6hA3MBNDCqzMau0K3nCV5TLbuXbFWgV6lZANZ6oEY9HS4BN0wZLz7OtGgrxdTE7JvzIkGuSJ7"
            + "vUyfgYF5HPn4+oF/TSy11u4O7nSGcoKX857MKhbWYfYDKf1Pu5YzHnLbAC2Rflqu4oJyK007Tr8AAmERRbAvdgYCHr1zc+Ch"
            + "5BH2IxF6EPZUZWsfi3C+IPfno589LXgJNRQWdO99b3Sxotn+qJhGq43cFjUw6xP5K3djqBhWF/sfNpWjQTuqhBm0XC52tQyA"
            + "14poQvElT4qxX0de/L87+TyMnfwM8W1uuKLx8GGXqUkczjrzv6FzVZW2llzMplfAHj6dQl/kFB9q9QlyQvdFI/TFp0s4ShLt"
            + "CzycVRYAyGB0BczYfiwngQ7xLrhXhLKyxZMiZ9lzcBamsM9CXkkc8Wssgcq11IBOzP72SUIixHhfYZOJR5R0vNhf7962tDL6"
            + "C5lndphHO1hYeBilYZondqCnib/nUjIZZSrGBiFag/Uo2lgQYlbO74jOeABuF8mubKRKjGNZCRkwiWFfopHSQ9POg8hmRVvI"
            + "w9/VFmzrDRjoGwo8KgezxYoDksRXwSRpgu6Ax9B/txc+/hMXoVRrYOJsp7Lp+FKmy2izNv0dqKRG4GPgU+NJK0ecpnJH2vyY"
            + "hqNTmwrkoYP/dr0GoZNlQFwADwdePD8moik/MSUwIwYJKoZIhvcNAQkVMRYEFNj1SFSS0itutVBywJgMHsF9wtk6MDEwITAJ"
            + "BgUrDgMCGgUABBS07F3DCJvY/wroBsypcp5aM6qv2QQIDwCwi4zWT1cCAggA";
        const string ClientPfx =
            "MIIJcQIBAzCCCTcGCSqGSIb3DQEHAaCCCSgEggkkMIIJIDCCA9cGCSqGSIb3DQEHBqCCA8gwggPEAgEAMIIDvQYJKoZIhvcN"
            + "AQcBMBwGCiqGSIb3DQEMAQMwDgQIf0SHXjam1WQCAggAgIIDkN37oQniaSdcLATjWCm3afKX4KAz9xprArYqkoxsy6+jPf0O"
            + "XSZLFuL4fuGWG3sES71cwnKaPJNIg+dj0mDsAFBZlFJh9BN9u4iFQ+og5kkunWtSN61UCLMREwvzeCgJIkh9KNHHT2CKl8tS"
            + "bUKlalbOLvj+L3Ec+Xok6EaVxH2HoxO9j6R0bnzrhPW3SL29F/hmib/+nu8o+Mn48vvwFiq6jICRlWNu3j8YpRWltgEQpQjR"
            + "WErmUUZzRYYyHtggYrKYOvzVWHjUujY7Lq/+pO1g00F5Rfibn0ftzh5ljN3u9wBdF1CP806KbgSehIyoPq17T2GiraSvxWLp"
            + "kt2wOXPSaj6AwndpiXygisI9GbCGysJA4meySmMpxwCf5FwVqsT7GhE46t/w161AQRTd1/fdrONX7KG4V3kOIIY5h3tl9cwR"
            + "MruAMyzEM/UaETfS3oQPESPf17qHdtP46nqsy/ACZh+DTjocxFgMZ8mNIdGzLDgnGC8LPApm/+12FwHW8RLIEz8RnTwXxF99"
            + "Tv6+2Sa4ohWPgjBj6HcI+02IkvWGvNchh25dmBkXwjt5fiByq2gIwobN10a+QIQAy5GU1fMfqmgHP6lMfZLiH8EIkcHEYmpi"
            + "oWPhvVXry9fgy4jzcgel3uixpUw/b8DcpZZ0A5BfQ7f0oetW9qGYV9/+29OgG+1TzZka0x/H3ri64oddJsb8k3agj4d1VpqL"
            + "brCQ5lWxuLgDosXBQehqsBpl9RhyxoAB+EdxH2arslzyOvvIazSvvvyjkRn43KJqRhL+zJ/jIM3JZMA9xl+2dCajXzaLRwIv"
            + "aQSgZESsvRpX2K6/E6APHEB5SQBuyPAKZLbSD1MZB15+ucKIxwtCTbjZJYAw5ltDw4z05POWyZ0S7Lf+ELM6DaC79zLOdnrL"
            + "6peiuifCdUeCnpiOj5H0E9OSYaqgfhkWZVHN9s6VxEYDBxzul0BuJhfi90j/rqyR4H0sGe1F63BgbOyl4ew4QA6iUa8a5tCU"
            + "B1BhutCUKC3HsbiyERcI9oNq0BBeX4B+l7gVH+T1aH1Uo6M8QPuKQ2EdnZjOErjOXMCVo0C3Wu4iZY+BkAIe0ps2vrab2D6i"
            + "ofvUqZ4AY2pSQtmR/WtgkWa+ebyV0U1CShWpyLktD8lx8o1wmPRXTxXnCeH4xsQWkmFbRETsCbP2ALPiR94goMqnqkcy0N72"
            + "XdL+fvIuXtHEYKuMCTCCBUEGCSqGSIb3DQEHAaCCBTIEggUuMIIFKjCCBSYGCyqGSIb3DQEMCgECoIIE7jCCBOowHAYKKoZI"
            + "hvcNAQwBAzAOBAihW8EOdHjaVQICCAAEggTIVFaf7ngY0p/6mNHZ4FkU5PC7kM5BAg0X7/MUK8Y0iWbvXY6XoH7ZDvMmZaBt"
            + "zTq3gn+GNwgrKYQlgRrcitoTJCYBZi4QRGbGaDmZowVkKSHyuChbFhmm1h/qY6Ve8Kw6DC7VCwWfddEnKbPVIE6SgVhBAngh"
            + "4jgBQIRrQB+WhI7pG+W8jnAKyyFv8HdC93aWfvHA35eU3oscCxac5+1StH88Za+JzI8zA+pTP5bc7D8VOC6JZnpGfSqwQ8QP"
            + "uL01UZASXacS41r8WRDKKonqe/c5IoNm7MpMAFU0jiuLAs00fQCim/Bo55wjufc6ItoRLDG/NDaDR48/vYxaBGT/oLvT7yKJ"
            + "AV4IMa6Vt0UXHJ/KHamuZ3BtCLTJrr788kW8K5p8v2cGRdnkUYpvsH4r4YZli10Ocw2wNKcNBOcvkhV4g+4ZCnDbBe3GFO3B"
            + "aWJYsLsXf9H0XKS8UgzJjgtmPQp7jR0sfypZMplBzK0GtzE/5h/FKslfyw6MeXzos+5g68RQcWCDoWnHa0S2tektwUlGzADW"
            + "kX9rogoM9wLoqeM80BowpWp88wVqLeOzOJ66i1aul6+p731Li5EZlK6m/aXDCWoIhK/F7KoXliM+3Epjnkj45UddHxjwrBxN"
            + "o7vG+0Pi/vEgxzG/dC8LlGyS0hsfeN4S5implUGpqlMOgPulmvB9TvPyCSGOIaciWHbbd29rtci1gHZonkooUYUQY4SNpcR1"
            + "EGvROZ3Wyx2SLNmKBh2omgXvBnRQoSMXzE/wS6p7cvpwaHx+udD/b5YKufMRwoX8KOPI9gNhOAumXAbl5hn1X+cedNUPpLom"
            + "Cs5Y550urtQjisy4MUJ4gxg/cwiBFr7Kw+7WTiVkOdbHLYE8L7qrkIcthqyjm39Awc3iXMJsj+TEHLNRQOuhSNp6gNi3sEg0"
            + "wnNXZPTqU7oAFywVnIqureP6mRpSr5L8d3KE+iFPh7JJEjdJg2oKi1dAXeokIUwC3jQpjdlFN1UtrGg3Rvuiwd4+fXylYgiz"
            + "jj5WpJkbaUHy2TlKW6xZR/6UfTv90IIJNyZjvnqUWAd86FxN5hPQW7s4ocbg32Z2FxiR8ZFcJT15H2VvdfGp//HrFwkReRwr"
            + "g0aAYCQgKArAbejN3Z3HLZt5lUcxN5DTm5AohfClv7h6omi7pTicka2H4SbbnedxsS8Zd7DZzVfFH5Allpalhv8mFz2ZyoUb"
            + "+eebMQymfGcSjYrhFxePJseQgozcx42uFJmvTxRPoBoKVFdyp1VE6ux0yYLp/g7or0mnmLhyzHErVNillddtn/E3/7j1N7MY"
            + "omJkTXM6IfUovQvXIZQwUo3suns81fYMjIuf/poggZc7HuABvXrwXenYFDXOicVFNhpLYavTRFbFjoh/m+vuoFVXKmKdY565"
            + "0yudiSdh4bnCh06X9fmqbvV6uzxGfEPotZ2cNSFPYB9g5pq87Jz/WT7YSLqU4jCaAUZH5lQDdE6njp1uF9FDgslT7Ji4uq9p"
            + "au9a596RqfUo8F5Lty26JhNhtuzTcFmDOIiQipwytRdznjGd3N/5ekl9UWaZyQ8WGyfCLq9z40p9KVIbIpoVfzbYpwGQGt8H"
            + "QLBlzkL9GDL3FvF3hNbYGhwLd5ilTPoLK9NgMSUwIwYJKoZIhvcNAQkVMRYEFF03GfKvxkjiJ8U4akuPklhTjYy4MDEwITAJ"
            + "BgUrDgMCGgUABBR7nSA/81GoC6TUNt1Ed6847a/8LwQIhRHKioo6hjMCAggA";
        const string IntruderPfx =
            "MIIJcQIBAzCCCTcGCSqGSIb3DQEHAaCCCSgEggkkMIIJIDCCA9cGCSqGSIb3DQEHBqCCA8gwggPEAgEAMIIDvQYJKoZIhvcN"
            + "AQcBMBwGCiqGSIb3DQEMAQMwDgQIUoA2BLz9VcsCAggAgIIDkKiLVlSJUrewnKz4qNOyu50pxKgCgABzIrtJ2DMW2kfOM0z4"
            + "wyQWng4zT6EIRo6/VZedXIISZ0YA1as5O12/jCS8hT/qsbUHUbUd63Tx0GQXuu3DYJxYZ+QvTy+dJy3JQxk4MK2AghEeXyjw"
            + "AqIIT4ckAeWmGEPJq3GpYzbSRcYtn2qkh52Kc936hHaGVfxyCdiuDg2Etkmu9+VLSPnFpvsuE9QnNZgYfgZcxKKaswNViTRK"
            + "80KCALLTwKtZwPnhtGzFf9nYgSK0KC8lgT6dtF9yyHipPRS3ktn2Jh7qhNqSOFFfgyKlkU6aPHi4LTLetwplbmtneihF5E4Z"
            + "m/LzYNxBQReX+UJsgVO95K7t2TqCHljNlLayrjCqqu36AtR58Hw6gpXh6WVuOfc8wxSEwQ803bwZQS8RqvOlb44qG+5+ocax"
            + "RFfaoHl+9tdeRto8rNyvnW6B1X4VMRkFyAurnzgxBGK6pSZ388HXR3gHF4sRw4lLSvCScVBUJFlZuvSa8q3Yz0WyvTTcLhZ+"
            + "QuIySY6aWhzPYWveNTXyVfqeLj3go93ysLzNLmZKuoIZ5tZRdHbPQd/DQqrKBiu6eGsyOZzLqI/CAKVyHLt9SZMnDu5BnLBC"
            + "+hvrfr4PZvA/KzO3uTZYbDF3IB7PV2M6t137xlN4lvJCZUW6m+GqjZjJP3+v0ok1J//arzLgUaeIvP0OW1ulLlEtxUTN6aT1"
            + "4JLTWuiutPkZDH46gxfH4ZOJgGMBJaOjce1IghgxdZSUWMzvC9aw05Y2KqEtfw9YAK9vOxJp3CJxjGOrxDG2Kd0UsuXsU/42"
            + "J5Pb9i6Ge7SVUgQnJ4WMXhxdWd5gDqSqdT0gck2gxegR+brHUslBnSkSVofbW6z6/BsMuWKKu8uYxpfboWMqKH1Fm8AcWlPH"
            + "xULqJnHHVznUP2dp34KQjRsnZyBEc8MxX4LWnFhama7AqDpeKjX9ROnX83kRlloHzhyzdGqaX8Ew94Nhf9YW15DcQ24fZq5H"
            + "8JMXjwn+ehEYfiHZjGGw52UNSf7KoR+Bmdn1CDwHAYrdzxOPj1QHP1G7Vod851xJbTMKsI+ZL6V/3RsO32t1FDK4QzbZlIBo"
            + "V7HBHkSPcLEkt9GWx1nQknp7xUDo/AHynx3HggV3ibndwNRIgfm8uTFoRiW9zsRIOhrR9GsihLVHkw+J6A45aYJtC37wmimH"
            + "rDUbJUqtzndBYMyqkDCCBUEGCSqGSIb3DQEHAaCCBTIEggUuMIIFKjCCBSYGCyqGSIb3DQEMCgECoIIE7jCCBOowHAYKKoZI"
            + "hvcNAQwBAzAOBAgKHbHRIq7mTgICCAAEggTIIeq+xDOEaTzmvLuGQolpSi4i4YVeBe3jh0UoXfZhP3HiH8aLhBeihIVMxiTK"
            + "G3XgjHCFk+q97lrJjNI52knNf3dVs7MPLE/ZfjzwQTQPqmpERqruzi6cBmFUh8CcweAqcSSpfIhRhYjpAx4W6ZI/aJH6qTC6"
            + "zh0wpn22UNRKj0M7nV8jrWnzWqsSz7T75g5vSPylGs74qZxr8UbtKPrfp9RVAf8w8ic5oowhD5Kfq5dsfwDpEiDUKjvPBimw"
            + "LW52VpKrlDhX852hp40MEzF6BhjicELGrcWR/zANQr75ogD8z+MOa0AsuLwiF4ZeGgvutZ0YJgtzovvqTYKqnGywg4vrvuol"
            + "90/zEghQ/D80mkXC9Y8tlRUFdeBozuIJSZ0ikGw1zHMFAyWQAdUiZYKy3HHxse/1aDfHKl5PDmITzUQUQsuZ0elazz9uNO37"
            + "6WR6BdHq6buuteAXExtURYp83YKcwDCEa4WlQFu/ciLpj5AbUdLK9iBmcYEV7JLEfeUJHdtLGx4LOosiIqdaZ+z4yuZN7xPM"
            + "kCGfqydUIF+b++ir8WU44fAgIqSxteHa+YNu6YUIVKjkGp5xVKqCaqYIK3BFK53yhXDMkRhpPLkguqJfPaV9PaygfOzIFnKv"
            + "idMUXHvCsB7xVWnM43zTVIM4ZgBkiCuM5xDvrH3Z8aal086J/qrSiQ3mP/i/tfeAZKSX5EL0mS+/Ns90BU8cjT+VWoBdBOo9"
            + "LssHujthauQJVGD/AduWEZqMpjN9Xef+gZMTnzDzfUlrn25GeE6U7E7Tlg1t4rGlm7Pv1IKJC4ObP3hbtbDwuiWDhbogtHUB"
            + "WDAZCMkl9Xc19okOED5cNplovgXM4drQgakZTTGeqQIMC0wlQwoNtEe7zah9gjRC89dmCSOnpzEvsd8BuDZzgDltDs2aPc54"
            + "bbCFn5UmCgsvLyoaCk+NPudJIWi3EUjMxhZ0cq2yNWsW3Gx5wyuawPBZFU4H/gfzpv7Tj55oy9Tc91Uap54XeCumkov+wCVL"
            + "iksS41CEW/7icYttGw3eFDJHWu66p754qLS5i1N5NA1fNB8FFeg+STwTvuG8OJ2K9DqJ2qUF1513fwXNeaOSbBIIlExT09u3"
            + "eIyxygSvaaxhmxAj1MLvPB53OriZX5DNBVoxKP1v91LB3h+V9r5oRTKp7+PUqkr0bXrPKHH+YB7ODmulHpsAV2iPW8+0ZAf1"
            + "yUO+vQVcuDXmr1GAbpmGs1H6SgqYipVM6DA7QT3JFzSeJ7Ctn5VFaayN9xYYGPKxHBLQhMS2BRIOLPD6q9/R4JTmlwdVcD+e"
            + "FLFpDoCWQEjSMLG4w+y2+Fn3qs4PerFO7UrJoV+2Lst7niIX2gpadnd4PNN1yjx4xlJp+rHcSU3+2maJobVgVIPbeUGPzgqy"
            + "yg1C6+8ow74Um9F+mAT5X+YLTuOBGImXLk0AL+VbE9Tsl0Nf++4ok6p+VQ4ESB8XmTKUs5PfpW/3JuSKkYsF4tCn2EaV6VZN"
            + "cPWqfMRj+yt3zbiLo87zmJU8ovyQp7bMdM4b/Sk7gww9U4KoGNjD3XG0qy8jKaf8W//GKV96pUlqcoWFFQviGTlaAjtV/ApS"
            + "9h5ORt7v/Y82js//4s9qNSHEQBeyOh/g7Y7aMSUwIwYJKoZIhvcNAQkVMRYEFJEcubuKZrXBIdufwwmJ5qgN6+7CMDEwITAJ"
            + "BgUrDgMCGgUABBQdKg+RqwdXC3/5dqFR0RdrX5uB5AQIci3V/OUBfuQCAggA";

        // A certificate CN=bob, O=contingent1 issued by CN=Unknown Authority, which no one trusts.
        const string IssuedCer =
            "MIICFjCCAX+gAwIBAgIUH0pTUUwGjWumNbUOBugXeaSDywAwDQYJKoZIhvcNAQELBQAwHDEaMBgGA1UEAwwRVW5rbm93biBB"
            + "dXRob3JpdHkwHhcNMjYxMjE3MTEzOTEwWhcNMzYxMjE0MTEzOTEwWjAkMQwwCgYDVQQDDANib2IxFDASBgNVBAoMC2NvbnRp"
            + "bmdlbnQxMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDNtDe323xQ8GCBdAdwykalZJG0kZWj74wPcVkfnncq9xhJENLm"
            + "0UJoFUQhzOPTALPpkC0qggesNDmrqgkauAqheyvRfBTOnXBae/IUnNaR8TB962XcysWeknBQNCo5P6a6rv4bsysU2xJhnON7"
            + "aF13HrZ2a16vGwkq/LEeRfgk8QIDAQABo00wSzAJBgNVHRMEAjAAMB0GA1UdDgQWBBQlDYJegWrKpz5N0Qwhu8J+eZXvoDAf"
            + "BgNVHSMEGDAWgBRU5/d9Dh3M8/oYJwPupCHNh+AOqjANBgkqhkiG9w0BAQsFAAOBgQAbt6Ckd64HZJj/eYCyz34h3IB1YscM"
            + "nt7TL9xkqqBAXGL4d9H1C0qeMya2vlG9qreJsB2WKwiBQEXs1VImXL6LGgN0YQICbu4WUhkxpt4I3Mzzn+IW9OvNxMaeTImb"
            + "HNyC2gLk5MtvRV3Ag7JcxgHkqji79ryNYTZTRsZXWbOecw==";

        internal static X509Certificate2 Load(string pfx) => new X509Certificate2(Convert.FromBase64String(pfx), "test", X509KeyStorageFlags.Exportable);

        /// <summary>
        /// A protocol host that accepts the certificates it was given.
        /// </summary>
        class Host : IAuthenticationProtocolHost
        {
            readonly X509CertificateKeyMap _map = new X509CertificateKeyMap();
            readonly HashSet<string> _accepted;
            public IContingentAccessTicket Ticket;
            public AccessTokenInfo Token;

            public Host(params X509Certificate2[] accepted) => _accepted = new HashSet<string>(accepted.Select(c => c.Thumbprint));
            public X509Certificate2 Lookup(string keyid) => _map.Lookup(keyid);
            public bool Insert(X509Certificate2 cert) => _map.Insert(cert);
            public bool Validate(X509Certificate2 cert, string purpose) => _accepted.Contains(cert.Thumbprint);
            public AccessTokenInfo Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options = 0)
            {
                Ticket = ticket;
                Token = token ?? new AccessTokenInfo { AccessToken = new byte[] { 1, 2, 3, 4 }, TTL = 600, CreationTime = DateTime.UtcNow };
                return Token;
            }
        }

        static void Run(P4759AuthClient client, P4759AuthServer server)
        {
            var message = client.Transact(null);
            while (message != null)
            {
                message = server.Transact(message);
                message = message == null ? null : client.Transact(message);
            }
        }

        [Fact]
        public void ClientAndServerAgreeOnATicket()
        {
            var hostcert = Load(HostPfx);
            var clientcert = Load(ClientPfx);
            var serverhost = new Host(clientcert);
            serverhost.Insert(hostcert);
            var clienthost = new Host(hostcert);
            var client = new P4759AuthClient(clienthost, clientcert);
            var server = new P4759AuthServer(serverhost, hostcert);

            Run(client, server);

            Assert.True(client.IsCompleted);
            Assert.True(server.IsCompleted);
            Assert.True(clienthost.Ticket.IsValid);
            Assert.Equal("contingent1", clienthost.Ticket.ContingentName);
            Assert.Equal(serverhost.Ticket.TicketKey, clienthost.Ticket.TicketKey);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, clienthost.Token.AccessToken);
        }

        [Fact]
        public void WrongCertificatesAreRefused()
        {
            var hostcert = Load(HostPfx);
            var clientcert = Load(ClientPfx);
            var intruder = Load(IntruderPfx);

            // The client does not accept a host it does not know.
            var client = new P4759AuthClient(new Host(hostcert), clientcert);
            var server = new P4759AuthServer(new Host(clientcert), intruder);
            Assert.ThrowsAny<Exception>(() => Run(client, server));
            Assert.False(client.IsCompleted);

            // The host does not accept a client it does not know.
            var serverhost = new Host(clientcert);
            serverhost.Insert(hostcert);
            client = new P4759AuthClient(new Host(hostcert), intruder);
            server = new P4759AuthServer(serverhost, hostcert);
            Assert.ThrowsAny<CryptographicException>(() => Run(client, server));
            Assert.False(server.IsCompleted);
            Assert.Null(serverhost.Ticket);
        }

        [Fact]
        public void ANodeAcceptsASelfSignedClientButNotOneIssuedByAnUnknownAuthority()
        {
            IAuthenticationProtocolHost host = new AuthenticationHost(null);
            Assert.True(host.Validate(Load(ClientPfx), "contingent-client"));
            Assert.False(host.Validate(new X509Certificate2(Convert.FromBase64String(IssuedCer)), "contingent-client"));
        }

        [Fact]
        public void APeerCertificateKeepsTheDispositionOfItsSignature()
        {
            var store = new CertificateStore();
            var signer = new Subject("signer", new RawPublicKeyInfo(new byte[] { 1 }));
            var peer = new Subject("peer", new RawPublicKeyInfo(new byte[] { 2 }));
            var signature = new Signature { PublicKey = signer.PublicKey, TimeCreated = DateTime.UtcNow, Verifier = new byte[0] };

            store.RegisterCertificate(new Certificate { Disposition = CertificateDisposition.Disabled, Subject = peer, Signatures = new[] { signature } });

            var certificate = Assert.Single(store.GetPeerCertificates(signer));
            Assert.Equal(CertificateDisposition.Disabled, certificate.Disposition);
        }
    }
}
