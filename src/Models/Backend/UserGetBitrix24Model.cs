using Newtonsoft.Json.Linq;
using System;

namespace Brimero.Models.Backend
{
    /// <summary>
    /// Built from the JSON returned by user.get; all fields keep their defaults when the result is
    /// empty.
    /// </summary>
    class UserGetBitrix24Model
    {
        public int ID;

        public bool ACTIVE;
        //int	Идентификатор пользователя
        //bool  Флаг активности пользователя

        public string EMAIL;
        //string[](50)	email

        public string NAME;
        //string[](50)	Имя

        public string LAST_NAME;
        //string[](50)	Фамилия

        public string SECOND_NAME;
        //string[](50)	Отчество

        public string PERSONAL_GENDER;
        //string[1]	Пол
        //M – мужской
        //F – женский

        public string PERSONAL_PROFESSION;
        //string[255]	Занятие

        public string PERSONAL_WWW;
        // string[255]	Сайт
        //URL

        public string PERSONAL_BIRTHDAY;
        //date	Дата рождения
        //ГГГГ-ММ-ДД ЧЧ:ММ:СС

        public string PERSONAL_PHOTO;
        //string	Фотография

        public string PERSONAL_ICQ;
        //string[255]	Номер ICQ

        public string PERSONAL_PHONE;
        //string[255]	Телефон
        //Федеральный формат

        public string PERSONAL_FAX;
        //string[255]	Факс

        public string PERSONAL_MOBILE;
        //string[255]	Мобильный

        public string PERSONAL_PAGER;
        //string[255]	Пэйджер

        public string PERSONAL_STREET;
        //string[255]	Улица

        public string PERSONAL_CITY;
        //string[255]	Город

        public string PERSONAL_STATE;
        //string[255]	Область (штат)

        public string PERSONAL_ZIP;
        //string[255]	Почтовый индекс

        public string PERSONAL_COUNTRY;
        //string[255]	Страна

        public string WORK_COMPANY;
        // string[255]	Компания (место работы)

        public string WORK_POSITION;
        //string[255]	Должность

        public string WORK_PHONE;
        //string[255]	Телефон рабочий

        public Array UF_DEPARTMENT;
        //array	Подразделение

        public string UF_INTERESTS;
        //string	Интересы

        public string UF_SKILLS;
        //string	Навыки

        public string UF_WEB_SITES;
        //string	Сайты, которые читает

        public string UF_XING;
        //string	Хинг

        public string UF_LINKEDIN;
        //string	Линкедин

        public string UF_FACEBOOK;
        //string	Фейсбук

        public string UF_TWITTER;
        //string	Твиттер

        public string UF_SKYPE;
        //string	Скайп

        public string UF_DISTRICT;
        //string	Округ

        public ulong UF_PHONE_INNER;
        //int	Внутренний номер телефона

        public UserGetBitrix24Model(string json)
        {
            JObject jObject = JObject.Parse(json);
            // A missing "result" key makes this dereference null and throw; an empty one returns
            // with ID 0 and UF_PHONE_INNER 0.
            if (!jObject["result"].HasValues)
            {
                return;
            }

            JToken jResult;
            // The result may be an array, of which only the first user is read, or a single
            // object.
            if (jObject["result"] is JArray)
                jResult = jObject["result"][0];
            else
                jResult = jObject["result"];
            
            // These casts throw when ID or ACTIVE is absent or not convertible; the string casts
            // below just give null.
            ID = (int)jResult["ID"];//int	Идентификатор пользователя
            ACTIVE = (bool)jResult["ACTIVE"];//bool  Флаг активности пользователя
            EMAIL = (string)jResult["EMAIL"];//string[](50)	email
            NAME = (string)jResult["NAME"];//string[](50)	Имя
            LAST_NAME = (string)jResult["LAST_NAME"];//string[](50)	Фамилия
            SECOND_NAME = (string)jResult["SECOND_NAME"];//string[](50)	Отчество
            PERSONAL_GENDER = (string)jResult["PERSONAL_GENDER"];//string[1]	Пол
            PERSONAL_PROFESSION = (string)jResult["PERSONAL_PROFESSION"];//string[255]	Занятие
            PERSONAL_WWW=(string)jResult["PERSONAL_WWW"];// string[255]	Сайт
            PERSONAL_BIRTHDAY = (string)jResult["PERSONAL_BIRTHDAY"];//date	Дата рождения
            PERSONAL_PHOTO = (string)jResult["PERSONAL_PHOTO"];//string	Фотография
            PERSONAL_ICQ = (string)jResult["PERSONAL_ICQ"];//string[255]	Номер ICQ
            PERSONAL_PHONE = (string)jResult["PERSONAL_PHONE"];//string[255]	Телефон
            PERSONAL_FAX = (string)jResult["PERSONAL_FAX"];//string[255]	Факс
            PERSONAL_MOBILE = (string)jResult["PERSONAL_MOBILE"];//string[255]	Мобильный
            PERSONAL_PAGER = (string)jResult["PERSONAL_PAGER"];//string[255]	Пэйджер
            PERSONAL_STREET = (string)jResult["PERSONAL_STREET"];//string[255]	Улица
            PERSONAL_CITY = (string)jResult["PERSONAL_CITY"];//string[255]	Город
            PERSONAL_STATE = (string)jResult["PERSONAL_STATE"];//string[255]	Область (штат)
            PERSONAL_ZIP = (string)jResult["PERSONAL_ZIP"];//string[255]	Почтовый индекс
            PERSONAL_COUNTRY = (string)jResult["PERSONAL_COUNTRY"];//string[255]	Страна
            WORK_COMPANY = (string)jResult["WORK_COMPANY"];// string[255]	Компания (место работы)
            WORK_POSITION = (string)jResult["WORK_POSITION"];//string[255]	Должность
            WORK_PHONE = (string)jResult["WORK_PHONE"];//string[255]	Телефон рабочий
            UF_INTERESTS = (string)jResult["UF_INTERESTS"];//string	Интересы
            UF_SKILLS = (string)jResult["UF_SKILLS"];//string	Навыки
            UF_WEB_SITES = (string)jResult["UF_WEB_SITES"];//string	Сайты, которые читает
            UF_XING = (string)jResult["UF_XING"];//string	Хинг
            UF_LINKEDIN = (string)jResult["UF_LINKEDIN"];//string	Линкедин
            UF_FACEBOOK = (string)jResult["UF_FACEBOOK"];//string	Фейсбук
            UF_TWITTER = (string)jResult["UF_TWITTER"];//string	Твиттер
            UF_SKYPE = (string)jResult["UF_SKYPE"];//string	Скайп
            UF_DISTRICT = (string)jResult["UF_DISTRICT"];//string	Округ
            // The string check turns a missing or empty value into 0; a numeric string such as
            // "101" converts to 101, while non-digits throw.
            UF_PHONE_INNER = !string.IsNullOrEmpty((string)jResult["UF_PHONE_INNER"]) ? (ulong)jResult["UF_PHONE_INNER"] : 0;//int	Внутренний номер телефона
        }
    }

    /// <summary>
    /// Carries the number in phoneInner; the exception message is left at the default.
    /// </summary>
    class UserNotFoundInBitrix : Exception
    {
        public string phoneInner = "";

        public UserNotFoundInBitrix(string _phoneInner)
        {
            phoneInner = _phoneInner;
        }
    }

    /// <summary>
    /// Each constructor sets only its own field, leaving the other at its default, so model is null
    /// and PHONE_NUMBER is empty respectively; the handler's catch reads model.
    /// </summary>
    class UserPhoneNotFoundInBitrix : Exception
    {
        public TelephonyRequestModel model;
        public string PHONE_NUMBER = "";
        public UserPhoneNotFoundInBitrix(string modelPhoneNumber)
        {
            PHONE_NUMBER = modelPhoneNumber;
        }
        public UserPhoneNotFoundInBitrix(TelephonyRequestModel _model)
        {
            model = _model;
        }
    }
}
